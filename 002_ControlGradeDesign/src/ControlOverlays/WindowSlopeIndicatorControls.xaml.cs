using System.Windows;
using CommonWindows.HelperCode;

namespace ControlOverlays
{
    /// <summary>
    /// Settings window of a slope indicator; its DataContext is the SlopeIndicator it edits.
    /// </summary>
    public partial class WindowSlopeIndicatorControls : WindowBase
    {
        public WindowSlopeIndicatorControls()
        {
            InitializeComponent();
        }

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
