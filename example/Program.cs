using System;
using ABB.Robotics.RobotStudio.Diagnostics;

namespace Example
{
    /// <summary>
    /// Does the host's part: loads the add-in through its entry point. What the add-in or the host
    /// logs goes to the console.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            try
            {
                ValleTia.Transfer.TransferAddin.AddinMain();
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }
    }
}
