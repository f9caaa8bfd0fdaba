using System.Windows;
using CommonWindows.HelperCode;

namespace ControlOverlays
{
    /// <summary>
    /// Settings window of a strip guide; its DataContext is the StripOverlay it edits.
    /// </summary>
    public partial class WindowStripControls : WindowBase
    {
        public WindowStripControls()
        {
            InitializeComponent();
        }

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
