/*
 * A WPF window that drives a landscape-change editor held in its data context. On load, and
 * whenever the smoothing slider or the sign checkbox changes, it copies both settings into the
 * data and asks the editor to recompute. When the window is closed through onClose with surface
 * output requested and a result raster present, it builds a difference elevation layer from that
 * raster and adds it to the editor's map. Closing and Closed then hand off to the editor's own
 * cleanup.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using CommonWindows.HelperCode;
using static ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using MapLib;
using Tuple = System.Tuple;

namespace ControlLandscapeChange
{
    public partial class WindowLandscapeChange: WindowBase
    {
        public WindowLandscapeChange()
        {
            InitializeComponent();
            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
            // Snapping keeps Value on tick positions, so the int cast in onApply sees only those
            // values rather than every drag position.
            smoothSlider.IsSnapToTickEnabled = true;
            smoothSlider.ValueChanged += onApply;
            checkBoxCalculateAbovePlaneAsPositive.Click += onApply;
        }

        /// <summary>
        /// Both are re-read on every access, so they always reflect the current DataContext.
        /// </summary>
        private LandscapeChangeData _data => DataContext as LandscapeChangeData;
        private LandscapeChangeEditor _editor => _data.Editor as LandscapeChangeEditor;

        private void onClosing(object sender, CancelEventArgs args) => _editor.OnClosing();

        private void onClose(object sender, RoutedEventArgs args)
        {
            if (_data.OutputSurfaceLayer)
            {
                RasterStore store = _data.ResultRasterStore;

                // Casting to object compares by reference, bypassing any == overload on
                // RasterStore.
                if ((object) store != null)
                {
                    ElevationLayerVariables elVars = new ElevationLayerVariables() { DataUnits = "METERS" };
                    // The store's cell width becomes the pixel size, and its envelope corner
                    // becomes the origin.
                    elVars.GridLayer = new SerializableGridLayer()
                                       {
                                           Grid = store.GetGrid(),
                                           UtmNS = store.UTMNS,
                                           UtmZone = store.UTMZone,
                                           PixelSize = store.CellWidth,
                                           Origin = new Point(store.Envelope.X, store.Envelope.Y),
                                           NullValue = store.NullValue
                                       };
                    elVars.DisplayName = "Landscape change";
                    elVars.SurfaceType = SurfaceType.Difference;
                    elVars.SourceColorTableList = store.ColorTableList;
                    elVars.SourceContinuousColorTable = store.ContinuousColorTable;
                    elVars.ElevationBitmap = _data.ResultBitmap;

                    var parms = Tuple.Create<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer>(elVars, null, 0, true, null);
                    LayerAddDesignElevation.Execute(parms, _editor.MapControl);
                }
            }
            // The window closes whether or not a layer was added, which triggers onClosing and
            // then onClosed.
            Close();
        }

        /// <summary>
        /// The overlay is worked out on load and again on each change of the smoothing or the sign.
        /// </summary>
        private void onLoaded(object sender, System.EventArgs args) => onApply(sender, null);
        private void onClosed(object sender, System.EventArgs args) => _editor.Clear();
        private void onApply(object sender, RoutedEventArgs args)
        {
            // Both values are stored before Update so the editor recomputes with the current
            // settings; a null IsChecked counts as false.
            _data.SmoothingSteps = (int)smoothSlider.Value;
            _data.CalculateAbovePlaneAsPositive = checkBoxCalculateAbovePlaneAsPositive.IsChecked == true;
            _editor.Update();
        }
    }
}
