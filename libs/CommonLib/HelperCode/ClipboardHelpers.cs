using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Clipboard helpers.
    /// </summary>
    public static class ClipboardHelpers
    {
        /// <summary>
        /// Puts the image in the file on the clipboard and deletes the file, also when the copy fails.
        /// </summary>
        public static void CopyImageFromFile_ThenDeleteFile(string path)
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // Read the whole file now, so it is not held open and can be deleted below.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(Path.GetFullPath(path));
                image.EndInit();
                image.Freeze();
                Clipboard.SetImage(image);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
