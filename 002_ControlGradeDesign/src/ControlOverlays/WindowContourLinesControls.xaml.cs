/*
 * Hosts the contour line controls for a ContourLinesOverlay DataContext, and tells the overlay's
 * editor when the window is closing, whatever started the close.
 */
using ControlOverlays.Models;
using System.ComponentModel;
using System.Windows;

namespace ControlOverlays
{
    public partial class WindowContourLinesControls : CommonWindows.HelperCode.WindowBase
    {
        public WindowContourLinesControls()
        {
            InitializeComponent();
            Closing += onClosing;
        }

        private ContourLinesOverlay _data
        {
            get => DataContext as ContourLinesOverlay;
        }

        /// <summary>
        /// Null when the overlay's Editor is not a ContourLinesOverlayEditor; onClosing calls it
        /// without a check.
        /// </summary>
        private ContourLinesOverlayEditor _editor
        {
            get => _data.Editor as ContourLinesOverlayEditor;
        }

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }

        private void onClosing(object sender, CancelEventArgs args)
        {
            _editor.OnClosing();
        }
    }
}
