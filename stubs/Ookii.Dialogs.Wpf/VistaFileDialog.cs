// Stand-in for Ookii.Dialogs.Wpf.VistaFileDialog (Ookii.Dialogs.Wpf package, not served): the options
// of a file dialog, shown through WPF's own Microsoft.Win32 file dialog.
using System.Windows;
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public abstract class VistaFileDialog
    {
        public bool AddExtension { get; set; } = true;

        public bool CheckPathExists { get; set; } = true;

        public string DefaultExt { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;

        public string Filter { get; set; } = string.Empty;

        public string InitialDirectory { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        protected abstract FileDialog CreateDialog();

        public bool? ShowDialog()
        {
            return ShowDialog(null);
        }

        /// <summary>
        /// Shows the dialog owned by owner (none when null); on OK, FileName holds the chosen file.
        /// </summary>
        public bool? ShowDialog(Window owner)
        {
            var dialog = CreateDialog();
            dialog.AddExtension = AddExtension;
            dialog.CheckPathExists = CheckPathExists;
            dialog.DefaultExt = DefaultExt ?? string.Empty;
            dialog.FileName = FileName ?? string.Empty;
            dialog.Filter = Filter ?? string.Empty;
            dialog.InitialDirectory = InitialDirectory ?? string.Empty;
            dialog.Title = Title ?? string.Empty;

            var result = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            if (result == true)
            {
                FileName = dialog.FileName;
            }
            return result;
        }
    }
}
