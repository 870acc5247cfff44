using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValleTia.GUISupport
{
    public static class TreeImageHelper
    {
        /// <summary>
        /// The 16x16 tree icon of that name, from the images embedded in this assembly.
        /// </summary>
        public static ImageSource GetImage(string name)
        {
            using (var stream = typeof(TreeImageHelper).Assembly.GetManifestResourceStream("ValleTia.GUISupport.Images." + name + ".png"))
            {
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }
    }
}
