namespace ValleTia.Transfer
{
    /// <summary>
    /// The add-in's entry point, called by the host when it loads the add-in.
    /// </summary>
    public static class TransferAddin
    {
        public static void AddinMain()
        {
            TransferCommands.GoOfflineToStation = new GoOfflineToStation();
            TransferCommands.Initialize();
        }
    }
}
