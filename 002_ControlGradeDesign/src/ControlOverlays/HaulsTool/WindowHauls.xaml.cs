/*
 * Window of the hauls tool: loading it runs the estimate once, and Apply runs it again. Close
 * first flags the editor so a late result is dropped. Then, when OutputSurfaceLayer is on and a
 * result exists, Close copies the haul map into a new elevation layer of type HaulMap. Every way
 * of closing ends in onClosed, which removes the temporary map layer.
 */
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using MapLib;
using System;
using System.ComponentModel;
using System.Windows;
using static ControlLayerManagement.Commands;

namespace ControlOverlays.HaulsTool
{
    /// <summary>
    /// Interaction logic for WindowHauls.xaml
    /// </summary>
    public partial class WindowHauls : WindowBase
    {
        public WindowHauls()
        {
            InitializeComponent();
            // The combo box lists every HaulAggregation value.
            comboAggregation.ItemsSource = Enum.GetValues(typeof(HaulAggregation));
            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
        }

        private HaulsData _data => DataContext as HaulsData;

        private HaulsEditor _editor => _data.Editor as HaulsEditor;

        private void onLoaded(object sender, RoutedEventArgs e)
        {
            _editor.Update();
        }

        private void onClickApply(object sender, RoutedEventArgs e)
        {
            _editor.Update();
        }

        /// <summary>
        /// Adds the haul map as a new layer (when asked to and there is one), then closes.
        /// </summary>
        private void onClickClose(object sender, RoutedEventArgs e)
        {
            // The editor is flagged before the layer is added, so a run still in progress doesn't
            // draw the temporary map afterwards.
            _editor.OnClosing();
            var store = _data.ResultRasterStore;
            if (_data.OutputSurfaceLayer && store != null)
            {
                // The new layer takes the store's grid, UTM zone, cell width, envelope X/Y corner
                // and null value, along with the colours and bitmap already shown.
                var layer = new ElevationLayerVariables()
                {
                    DataUnits = "CUBIC METERS",
                    GridLayer = new SerializableGridLayer()
                    {
                        Grid = store.GetGrid(),
                        UtmNS = store.UTMNS,
                        UtmZone = store.UTMZone,
                        PixelSize = store.CellWidth,
                        Origin = new Point(store.Envelope.X, store.Envelope.Y),
                        NullValue = store.NullValue,
                    },
                    DisplayName = "Haul map",
                    SurfaceType = SurfaceType.HaulMap,
                    SourceColorTableList = store.ColorTableList,
                    SourceContinuousColorTable = store.ContinuousColorTable,
                    ElevationBitmap = _data.ResultBitmap,
                };
                LayerAddDesignElevation.Execute(Tuple.Create(layer, (ElevationLayerVariables)null, 0, true, (SerializableGridLayer)null), _editor.MapControl);
            }
            Close();
        }

        private void onClickCancel(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void onClosing(object sender, CancelEventArgs e)
        {
            // Also covers closing from the title bar, which doesn't go through onClickClose.
            _editor.OnClosing();
        }

        private void onClosed(object sender, EventArgs e)
        {
            // Removes only the temporary map layer; a layer added by Close is a separate elevation
            // layer.
            _editor.Clear();
        }
    }
}
