// Stand-in for Ookii.Dialogs.Wpf.VistaOpenFileDialog (Ookii.Dialogs.Wpf package, not served): an open
// file dialog over Microsoft.Win32.OpenFileDialog.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaOpenFileDialog : VistaFileDialog
    {
        protected override FileDialog CreateDialog()
        {
            return new OpenFileDialog();
        }
    }
}
