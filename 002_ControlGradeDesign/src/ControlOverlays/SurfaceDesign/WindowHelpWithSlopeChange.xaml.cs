/*
 * Help dialog window: it loads its XAML content on construction, and its OK button sets a true
 * dialog result and closes it.
 */
using System.Windows;

namespace ControlOverlays.SurfaceDesign
{
    public partial class WindowHelpWithSlopeChange : CommonWindows.HelperCode.WindowBase
    {
        public WindowHelpWithSlopeChange()
        {
            InitializeComponent();
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
