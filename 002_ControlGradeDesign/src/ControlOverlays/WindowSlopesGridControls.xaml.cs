/*
 * Code-behind for the slopes grid settings window: it exposes the bound SlopesGridOverlay and
 * closes on request.
 */
using CommonWindows.HelperCode;
using ControlOverlays.Models;
using System.Windows;
using System.Windows.Controls;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowSlopesGridControls.xaml
    /// </summary>
    public partial class WindowSlopesGridControls : WindowBase
    {
        /// <summary>
        /// Typed view of the DataContext, which CreateControlWindow sets to the overlay layer.
        /// </summary>
        public SlopesGridOverlay Data { get { return (SlopesGridOverlay)this.DataContext; } }

        public WindowSlopesGridControls()
        {
            InitializeComponent();
        }

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            this.Close();
        }
    }
}
