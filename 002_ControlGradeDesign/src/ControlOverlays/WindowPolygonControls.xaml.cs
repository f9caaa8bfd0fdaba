/*
 * Code-behind for a window whose close handler just closes it.
 */
using CommonWindows.HelperCode;
using System.Windows;

namespace ControlOverlays
{
    public partial class WindowPolygonControls : WindowBase
    {
        public WindowPolygonControls()
        {
            InitializeComponent();
        }

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
