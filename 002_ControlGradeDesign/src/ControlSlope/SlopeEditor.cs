/*
 * Computes a slope grid from the project's active real surfaces on a BackgroundWorker and shows it
 * as a temporary raster layer with continuous colours and hillshading. Three caches are kept
 * between runs: the source layer (the single surface, or the combination of several), its grid,
 * and the smoothed grid. Each run works on local copies and stores them back on completion.
 * Update(true) drops the source and smoothed caches, a smoothing change drops only the smoothed
 * one, and an opacity change only resets the layer's opacity. OnClosing requests cancellation and
 * keeps the results from being drawn.
 */
using ControlGradeDesign.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using Mapper;
using MapLib;
using System.ComponentModel;

namespace ControlSlope
{
    /// <summary>
    /// Computes the slope (m/m) of the active real surfaces in the background, on the pattern of
    /// the aspect editor. The combined source and smoothed grids are cached between runs.
    /// </summary>
    public class SlopeEditor : OverlayEditor
    {
        /// <summary>
        /// Name of the map raster layer; Clear and the opacity updates find the layer by this name.
        /// </summary>
        public const string SLOPE_LAYER_NAME = "Slope Layer (Temporary)";

        private ElevationLayerVariables _sourceLayer = null;
        private double[,] _sourceGrid = null;
        private double[,] _smoothedSourceGrid = null;
        /// <summary>
        /// Written by OnClosing and by Update, and read in the completion handler to skip drawing.
        /// </summary>
        private volatile bool _isClosing = false;
        /// <summary>
        /// The run whose results count; a completion from any other worker is ignored.
        /// </summary>
        private BackgroundWorker _worker = null;

        public SlopeEditor(MapControl mapper, SlopeData layer)
            : base(mapper, layer)
        { }

        public override MappingCursorType CreateCursor => MappingCursorType.Default;

        public override MappingCursorType EditCursor => MappingCursorType.Default;

        public override void Update()
        {
            // Calling Update directly clears the closing flag, unlike Update(bool), which returns
            // while the flag is set.
            _isClosing = false;
            var data = Layer as SlopeData;

            // The previous layer and results are removed before the run, so nothing stale shows
            // while it works.
            Clear();

            data.ResultRasterStore = null;
            data.ResultBitmap = null;

            double[,] slope = null;
            // The clip mode and range are captured here; the smoothing step count is read inside
            // the worker.
            var clipMode = data.CurrentRangeClipMode;
            var minimum = data.MinimumSlope;
            var maximum = data.MaximumSlope;

            // Local copies of the caches. The worker fills them, and only the completion handler
            // of the current worker stores them back into the fields.
            var sourceLayer = _sourceLayer;
            var sourceGrid = _sourceGrid;
            var smoothedSourceGrid = _smoothedSourceGrid;

            BackgroundWorker worker = new BackgroundWorker()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true,
            };

            var busy = data.BusyStatus;
            busy.ShowBusyIndicator = true;
            busy.BusyIndicatorProgressValue = 0;

            worker.DoWork += (sender, e) =>
            {
                // With no cached source, several surfaces are combined into one, a single surface
                // is used as it is, and none ends the run with slope still null.
                if (sourceLayer == null)
                {
                    busy.BusyIndicatorText = "Preprocessing elevations...";
                    var list = data.GetActiveRealSurfaces();
                    if (list.Count > 1)
                        sourceLayer = ElevationLayerVariables.CombineSurfaces(list);
                    else if (list.Count == 1)
                        sourceLayer = list[0];
                    if (sourceLayer == null)
                        return;
                    sourceGrid = sourceLayer.GridLayer.Grid;
                    smoothedSourceGrid = null;
                }
                if (smoothedSourceGrid == null)
                {
                    var gridTemp = sourceGrid;
                    // Each pass smooths the previous pass's result. For example, 5 steps give five
                    // passes over the source grid, and 0 uses the source grid itself.
                    if (data.PreprocessingSmoothingSteps > 0)
                    {
                        busy.BusyIndicatorText = "Smoothing elevations...";
                        for (int p = 0; p < data.PreprocessingSmoothingSteps; p++)
                            gridTemp = ElevationLayerVariables.Smooth(gridTemp, sourceLayer.GridLayer.NullValue);
                    }
                    smoothedSourceGrid = gridTemp;
                }

                busy.BusyIndicatorText = "Calculating slope...";
                // The captured range and clip mode are passed through; cell size and null value
                // come from the source layer.
                slope = ElevationLayerVariables.GetSlopeGrid(smoothedSourceGrid, sourceLayer.GridLayer.NullValue, null,
                    sourceLayer.GridLayer.PixelSize, minimum, maximum, clipMode);
            };

            worker.RunWorkerCompleted += (sender, e) =>
            {
                // A run that was superseded by a later Update stops here, so its grid and caches
                // are discarded and the busy indicator is left to the current run.
                if (_worker != worker)
                    return;
                busy.ShowBusyIndicator = false;
                _worker = null;
                // Caches are stored even while closing, so a later run can reuse them.
                _sourceLayer = sourceLayer;
                _sourceGrid = sourceGrid;
                _smoothedSourceGrid = smoothedSourceGrid;
                if (_isClosing)
                    return;

                // No source surface leaves slope null, and nothing is drawn.
                if (slope == null)
                    return;

                // The result copies the source's UTM zone, envelope and null value, so it lines up
                // with the surface.
                var rasterStore = new RasterStore(RasterDataTypes.Float, "Slope (temp)")
                {
                    UTMNS = sourceLayer.GridLayer.UtmNS,
                    UTMZone = sourceLayer.GridLayer.UtmZone,
                    Envelope = sourceLayer.GridLayer.Envelope,
                    NullValue = sourceLayer.GridLayer.NullValue,
                    ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable(),
                };
                rasterStore.SetGrid(slope);
                rasterStore.ColorTableList = null;

                data.ResultRasterStore = rasterStore;
                data.ResultBitmap = RasterBitmapHelpers.CreateBitmapUsingContinuousColors(rasterStore, useHillshading: true);
                MapControl.AddRasterData(SLOPE_LAYER_NAME, data.ResultRasterStore.Envelope, data.ResultBitmap);
                // Opacity is held as a percentage, so 75 becomes 0.75.
                MapControl.SetLayerOpacity(SLOPE_LAYER_NAME, data.Opacity / 100.0);
            };

            _worker = worker;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// When surfacesChanged is set, both caches are dropped.
        /// </summary>
        public void Update(bool surfacesChanged)
        {
            if (_isClosing)
                return;
            // Both caches are dropped so the surfaces are read and combined again; the cached grid
            // is replaced when a new source is taken.
            if (surfacesChanged)
            {
                _sourceLayer = null;
                _smoothedSourceGrid = null;
            }
            Update();
        }

        public override void Clear()
        {
            MapControl.DeleteRasterLayer(SLOPE_LAYER_NAME);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var data = Layer as SlopeData;
            base.OnLayerPropertyChanged(sender, args);
            switch (args.PropertyName)
            {
                case nameof(SlopeData.PreprocessingSmoothingSteps):
                    // Only the smoothed grid is dropped; the cached source is smoothed again with
                    // the new step count.
                    _smoothedSourceGrid = null;
                    Update();
                    break;

                case nameof(SlopeData.Opacity):
                    // The layer already shown is reused, and nothing is recalculated.
                    MapControl.SetLayerOpacity(SLOPE_LAYER_NAME, data.Opacity / 100.0);
                    break;
            }
        }

        public override System.Windows.Window CreateControlWindow()
        {
            return new WindowSlope() { DataContext = Layer, Owner = ParentWindow };
        }

        public void OnClosing()
        {
            _isClosing = true;
            // Cancellation is only requested. The completion handler still runs, stores the caches
            // and, seeing _isClosing, draws nothing.
            if (_worker != null)
                _worker.CancelAsync();
            // Hidden at once instead of waiting for the worker to finish.
            Layer.BusyStatus.ShowBusyIndicator = false;
        }
    }
}
