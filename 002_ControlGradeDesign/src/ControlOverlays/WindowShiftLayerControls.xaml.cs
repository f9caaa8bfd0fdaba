/*
 * Dialog for the shift tool, bound to a ShiftLayerData and forwarding actions to that data's
 * ShiftLayerEditor. Apply recomputes the preview. Close makes sure a result exists, removes the
 * preview, turns the shifted raster into a new elevation surface and runs the add-elevation
 * command with it. Cancel just closes, and every close ends with the editor clearing the preview.
 */
using CommonWindows.HelperCode;
using static ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using MapLib;
using System;
using System.ComponentModel;
using System.Windows;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowShiftLayerControls.xaml
    /// </summary>
    public partial class WindowShiftLayerControls : WindowBase
    {
        public WindowShiftLayerControls()
        {
            InitializeComponent();
            Closing += onClosing;
            Closed += onClosed;
        }

        private ShiftLayerData _data => DataContext as ShiftLayerData;
        /// <summary>
        /// Both are cast again on each use; DataContext must be a ShiftLayerData whose Editor is a
        /// ShiftLayerEditor.
        /// </summary>
        private ShiftLayerEditor _editor => _data.Editor as ShiftLayerEditor;

        private void onClickApply(object sender, RoutedEventArgs args)
        {
            _editor.Calculate();
        }

        private async void onClickClose(object sender, RoutedEventArgs args)
        {
            // A result is computed on demand when Apply was never pressed or the surface changed
            // since.
            if (_data.ResultRasterStore == null)
            {
                await _editor.UpdateAsync();
            }

            // Only the preview layer is deleted, so the result read next is still available.
            _editor.Clear();
            var result = _data.ResultRasterStore;
            if (result != null)
            {
                using (_data.BusyStatus.Start("Shifting", false, TimeSpan.FromSeconds(0.5), 0, true))
                {
                    var original = _data.SurfaceLayer;
                    // Replace strips an existing suffix so repeated shifts don't stack it: "Hill
                    // (shifted)" stays "Hill (shifted)"; the origin comes from the shifted
                    // envelope and the UTM zone from the original grid.
                    var newSurface = new ElevationLayerVariables()
                    {
                        DataUnits = "METERS", DisplayName = original.DisplayName.Replace(" (shifted)", "") + " (shifted)",
                        SurfaceType = original.SurfaceType,
                        GridLayer = new SerializableGridLayer()
                        {
                            Grid = result.GetGrid(), UtmNS = original.GridLayer.UtmNS, UtmZone = original.GridLayer.UtmZone,
                            PixelSize = result.CellWidth,
                            Origin = new Point(result.Envelope.X, result.Envelope.Y), NullValue = result.NullValue
                        }
                    };
                    // With OutputNewSurface set, no original is passed to the command.
                    if (_data.OutputNewSurface)
                    {
                        original = null;
                    }

                    var addElevation = System.Tuple.Create(newSurface, original, 0, true, (SerializableGridLayer) null);
                    LayerAddDesignElevation.Execute(addElevation, _editor.MapControl);
                }
            }

            Close();
        }

        private void onClickCancel(object sender, RoutedEventArgs args)
        {
            Close();
        }

        private void onClosing(object sender, CancelEventArgs args)
        {
            _editor.OnClosing();
        }

        private void onClosed(object sender, System.EventArgs args)
        {
            // Runs for every way of closing, including Cancel and the window frame, so no preview
            // layer is left behind.
            _editor.Clear();
        }
    }
}
