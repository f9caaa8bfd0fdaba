using System.Diagnostics;
using System.IO;
using System.Windows;
using NGettext.Wpf;

namespace CommonWindows.HelperCode
{
    /// <summary>
    /// After an export: offers to open what was written, or the folder it is in.
    /// </summary>
    public static class DialogBoxHelper
    {
        /// <summary>
        /// Yes opens the file with its program, No shows it selected in its folder, Cancel does nothing.
        /// </summary>
        public static void OpenExportedFileOrFolder(string path, Window owner = null)
        {
            var text = string.Format("Export complete:{0}{1}{0}{0}Yes opens the file, No opens its folder.".@_(), System.Environment.NewLine, path);
            switch (show(owner, text, MessageBoxButton.YesNoCancel))
            {
                case MessageBoxResult.Yes:
                    start(path, null);
                    break;
                case MessageBoxResult.No:
                    openFolder(path);
                    break;
            }
        }

        /// <summary>
        /// Offers to open the folder; a file path shows the file selected in its folder.
        /// </summary>
        public static void OpenExportedFolder(string path, Window owner)
        {
            var text = string.Format("Export complete:{0}{1}{0}{0}Open the folder?".@_(), System.Environment.NewLine, path);
            if (show(owner, text, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                openFolder(path);
            }
        }

        private static MessageBoxResult show(Window owner, string text, MessageBoxButton button)
        {
            var caption = "Export".@_();
            return owner == null
                       ? MessageBox.Show(text, caption, button, MessageBoxImage.Information)
                       : MessageBox.Show(owner, text, caption, button, MessageBoxImage.Information);
        }

        private static void openFolder(string path)
        {
            if (Directory.Exists(path))
                start("explorer.exe", "\"" + path + "\"");
            else
                start("explorer.exe", "/select,\"" + path + "\"");
        }

        private static void start(string fileName, string arguments)
        {
            Process.Start(new ProcessStartInfo(fileName) { Arguments = arguments ?? string.Empty, UseShellExecute = true });
        }
    }
}
