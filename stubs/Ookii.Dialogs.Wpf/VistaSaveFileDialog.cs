// Stand-in for Ookii.Dialogs.Wpf.VistaSaveFileDialog (Ookii.Dialogs.Wpf package, not served): a save
// file dialog over Microsoft.Win32.SaveFileDialog.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaSaveFileDialog : VistaFileDialog
    {
        protected override FileDialog CreateDialog()
        {
            return new SaveFileDialog();
        }
    }
}
