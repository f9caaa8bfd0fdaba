// Stand-in for Ookii.Dialogs.Wpf.VistaFolderBrowserDialog (Ookii.Dialogs.Wpf package, not served): a
// folder picker over Microsoft.Win32.OpenFolderDialog.
using System.Windows;
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; } = string.Empty;

        public string SelectedPath { get; set; } = string.Empty;

        /// <summary>
        /// WPF's folder dialog always offers a new folder, so this setting has no effect.
        /// </summary>
        public bool ShowNewFolderButton { get; set; } = true;

        /// <summary>
        /// WPF's folder dialog has no description line, so the description is shown as its title
        /// either way.
        /// </summary>
        public bool UseDescriptionForTitle { get; set; }

        public bool? ShowDialog()
        {
            return ShowDialog(null);
        }

        /// <summary>
        /// Shows the dialog owned by owner (none when null), starting at SelectedPath; on OK,
        /// SelectedPath holds the chosen folder.
        /// </summary>
        public bool? ShowDialog(Window owner)
        {
            var dialog = new OpenFolderDialog
            {
                Title = Description ?? string.Empty,
                InitialDirectory = SelectedPath ?? string.Empty,
            };

            var result = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            if (result == true)
            {
                SelectedPath = dialog.FolderName;
            }
            return result;
        }
    }
}
