/*
 * Code-behind for the circle settings window. CircleOverlayEditor sets its DataContext to the
 * overlay, so the window's controls bind directly to the layer.
 */
using System.Windows;
using System.Windows.Controls;
using ControlOverlays.Models;
using CommonWindows.HelperCode;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowCircleControls.xaml
    /// </summary>
    public partial class WindowCircleControls : WindowBase
    {
        public WindowCircleControls()
        {
            InitializeComponent();
        }

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
