/*
 * Hosts a WatershedsData taken from DataContext and drives its WatershedsEditor. Loading the
 * window and Apply ask the editor to recompute; Closing marks the editor as closing and Closed
 * clears it. The Close button marks the editor first. Then, when OutputSurfaceLayer is set and a
 * result store exists, it copies the store's grid, UTM zone, cell size, origin and colour tables
 * into a new elevation layer and adds it through LayerAddDesignElevation. The smoothing slider
 * writes PreprocessingSmoothingSteps at most once per thumb drag, guided by _sliderThumbDragging,
 * which the drag events set and clear.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using ControlLayerManagement.Models;
using MapLib;
using static ControlLayerManagement.Commands;

namespace ControlWatersheds
{
    /// <summary>
    /// The watersheds tool's window: the editor computes on open and on each change of method or
    /// smoothing; Close adds the zones as a surface layer when OutputSurfaceLayer is set.
    /// </summary>
    public partial class WindowWatersheds : CommonWindows.HelperCode.WindowBase
    {
        /// <summary>
        /// True between DragStarted and DragCompleted; only the slider handlers read or write it.
        /// </summary>
        private bool _sliderThumbDragging = false;

        public WindowWatersheds()
        {
            InitializeComponent();
            // Lists the three WatershedsMethod values in declaration order: Rainfall, Immersion,
            // Solneto.
            comboBoxMethod.ItemsSource = Enum.GetValues(typeof(WatershedsMethod));
            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
        }

        private WatershedsData _data => DataContext as WatershedsData;

        /// <summary>
        /// Dereferences _data, so every handler that uses the editor needs DataContext to be a
        /// WatershedsData.
        /// </summary>
        private WatershedsEditor _editor => _data.Editor as WatershedsEditor;

        private void onLoaded(object sender, EventArgs args)
        {
            _editor.Update();
        }

        private void onClosing(object sender, CancelEventArgs args)
        {
            _editor.OnClosing();
        }

        private void onClosed(object sender, EventArgs args)
        {
            _editor.Clear();
        }

        private void onApply(object sender, RoutedEventArgs args)
        {
            _editor.Update();
        }

        /// <summary>
        /// Stops the editor first so a late result cannot replace the one being saved.
        /// </summary>
        private void onClose(object sender, RoutedEventArgs args)
        {
            _editor.OnClosing();
            if (_data.OutputSurfaceLayer)
            {
                var rs = _data.ResultRasterStore;
                if (rs != null)
                {
                    var resultLayerData = new ElevationLayerVariables()
                    {
                        GridLayer = new SerializableGridLayer()
                        {
                            Grid = rs.GetGrid(),
                            UtmNS = rs.UTMNS,
                            UtmZone = rs.UTMZone,
                            PixelSize = rs.CellWidth,
                            Origin = new Point(rs.Envelope.X, rs.Envelope.Y),
                            NullValue = rs.NullValue,
                        },
                        DisplayName = "Watersheds",
                        SurfaceType = SurfaceType.WatershedSurface,
                        SourceColorTableList = rs.ColorTableList,
                        SourceContinuousColorTable = rs.ContinuousColorTable,
                        ElevationBitmap = _data.ResultBitmap,
                    };

                    var resultLayerTuple = Tuple.Create(resultLayerData, null as ElevationLayerVariables, 0, true, null as SerializableGridLayer);
                    LayerAddDesignElevation.Execute(resultLayerTuple, _editor.MapControl);
                }
            }
            // Reached whether or not a layer was added; closing raises Closing and Closed, so
            // OnClosing runs a second time and the editor is then cleared.
            Close();
        }

        private void sliderSmoothing_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // The value is written before the flag is cleared, and ValueChanged events during the
            // drag were dropped, so this is the one write for the drag. The cast truncates, e.g.
            // 2.7 gives 2 steps.
            _data.PreprocessingSmoothingSteps = (int)sliderSmoothing.Value;
            _sliderThumbDragging = false;
        }

        private void sliderSmoothing_DragStarted(object sender, DragStartedEventArgs e)
        {
            _sliderThumbDragging = true;
        }

        /// <summary>
        /// Ignored while the thumb is dragged, so the calculation runs once, when the drag ends.
        /// </summary>
        private void sliderSmoothing_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_sliderThumbDragging || _data == null)
                return;
            _data.PreprocessingSmoothingSteps = (int)sliderSmoothing.Value;
        }
    }
}
