/*
 * Drives a temporary directional-slope overlay for a DirectionalSlopeData layer. Each Update
 * clears the map layer and starts a BackgroundWorker that prepares the elevation input; when that
 * worker completes it hands over to calculate, which runs the slope computation and puts the
 * result on the map. Preparation keeps two caches, the source surface with its grid and the
 * smoothed grid, and later runs reuse them until the stale flags mark them for clearing at the
 * start of an Update. Only one worker runs at a time: a call made while it runs sets
 * _updatePending and is replayed when it finishes. OnClosing sets _isClosing, which the completion
 * handlers check before touching the map or starting more work.
 */
using System.ComponentModel;
using System.Windows;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using static ControlLayerManagement.Commands;
using ControlOverlays;
using MapControl = Mapper.MapControl;
using MapLib;

namespace ControlDirectionalSlope
{
    public class DirectionalSlopeEditor : OverlayEditor
    {
        /// <summary>
        /// Name under which the result is added, its opacity is set and it is deleted in Clear. All
        /// of these calls must use the same name to reach the same map layer.
        /// </summary>
        public const string SLOPE_LAYER_NAME = "Directional Slope Layer (Temporary)";

        ElevationLayerVariables _sourceLayer = null;
        /// <summary>
        /// Unsmoothed grid of the source surface. It is kept so that a change of smoothing steps
        /// can redo the smoothing without rebuilding the source.
        /// </summary>
        double[,] _sourceGrid = null;
        /// <summary>
        /// Input to calculate. Null means the next worker run must rebuild it from _sourceGrid.
        /// </summary>
        double[,] _smoothedSourceGrid = null;
        /// <summary>
        /// volatile because OnClosing writes it while the completion handlers read it, and they
        /// must see the latest write.
        /// </summary>
        volatile bool _isClosing = false;
        /// <summary>
        /// Set from the start of a preparation run until that run's completion handler clears it.
        /// Update treats a non-null value as busy.
        /// </summary>
        BackgroundWorker _worker = null;
        bool _updatePending = false;
        bool _sourceStale = false;
        bool _smoothedStale = false;
        /// <summary>
        /// Held in a field so that the completion handler can read DirectionalSlopeGrid from the
        /// instance. Each calculate replaces it.
        /// </summary>
        SurfaceLib.HelperCode.ElevationGridToDirectionalSlope _e2d = null;

        //****************************************************************
        public DirectionalSlopeEditor(MapControl mapper,
            DirectionalSlopeData layer)
            : base(mapper, layer)
        {

        }

        public RasterStore ResultRasterStore
        {
            get
            {
                var layer = Layer as DirectionalSlopeData;
                return layer.ResultRasterStore;
            }
        }

        //*************************************************************
        public override void Update()
        {
            // Reset here so that a run started after OnClosing is not dropped by the completion
            // handlers, which check this flag.
            _isClosing = false;
            // A run requested while preprocessing is still busy starts once that worker completes.
            if (_worker != null)
            {
                _updatePending = true;
                return;
            }
            // Caches dropped while a worker ran are cleared only now, so that worker cannot write
            // a stale grid back over them or find them gone.
            if (_sourceStale)
                _sourceLayer = null;
            if (_sourceStale || _smoothedStale)
                _smoothedSourceGrid = null;
            _sourceStale = _smoothedStale = false;

            var layer = Layer as DirectionalSlopeData;
            // The previous result leaves both the map and the layer, so ResultRasterStore stays
            // null until the new run finishes and the window's close path has nothing to save.
            Clear();
            layer.ResultRasterStore = null;
            layer.ResultBitmap = null;

            _worker = new BackgroundWorker();
            _worker.WorkerReportsProgress = true;
            _worker.WorkerSupportsCancellation = true;
            // Hidden again by the completion handler when nothing is calculated, by the slope
            // handler when a calculation ends, or by OnClosing.
            layer.BusyStatus.ShowBusyIndicator = true;
            layer.BusyStatus.BusyIndicatorProgressValue = 0;

            //---- preprocessing elevations
            _worker.DoWork += (sender, e) =>
            {
                // Runs on a thread-pool thread. Several active surfaces are merged into one and a
                // single surface is used as it is. With no active surface, _sourceLayer stays null
                // and the completion handler stops without calculating.
                if (_sourceLayer == null)
                {
                    layer.BusyStatus.BusyIndicatorText = "Preprocessing elevations...";
                    var activeSurfaces = layer.GetActiveRealSurfaces();
                    if (activeSurfaces.Count > 1)
                        _sourceLayer = ElevationLayerVariables.CombineSurfaces(activeSurfaces);
                    else if (activeSurfaces.Count == 1)
                        _sourceLayer = activeSurfaces[0];

                    if (_sourceLayer == null)
                        return;

                    _sourceGrid = _sourceLayer.GridLayer.Grid;
                    // A new source invalidates any smoothed grid built from the previous one.
                    _smoothedSourceGrid = null;
                }

                if (_smoothedSourceGrid == null)
                {
                    // Each pass smooths the output of the pass before it, so 3 steps smooth the
                    // grid three times. With 0 steps the unsmoothed grid array itself becomes the
                    // input to calculate.
                    var smoothGrid = _sourceGrid;
                    if (layer.PreprocessingSmoothingSteps > 0)
                    {
                        layer.BusyStatus.BusyIndicatorText = "Smoothing elevations...";
                        for (int i = 0; i < layer.PreprocessingSmoothingSteps; i++)
                            smoothGrid = ElevationLayerVariables.Smooth(
                                smoothGrid, _sourceLayer.GridLayer.NullValue,
                                default(System.Threading.CancellationToken));
                    }

                    _smoothedSourceGrid = smoothGrid;
                }


            };

            //---- calculate once prepping finished
            _worker.RunWorkerCompleted += (sender, e) =>
            {
                // Cleared first so that the Update called below for a pending request is not
                // treated as busy and deferred again.
                _worker = null;
                var rerun = _updatePending;
                _updatePending = false;
                if (rerun && !_isClosing)
                {
                    Update();
                    return;
                }
                // Closing, or having no active surface, ends the run here with the indicator
                // hidden and no slope layer shown.
                if (_isClosing || _sourceLayer == null)
                {
                    layer.BusyStatus.ShowBusyIndicator = false;
                    return;
                }
                calculate();
            };
            _worker.RunWorkerAsync();
        }
        //*************************************************************
        /// <summary>
        /// calculate results based on current settings
        /// </summary>
        private void calculate()
        {
            var layer = Layer as DirectionalSlopeData;
            layer.BusyStatus.BusyIndicatorText = "Calculating slopes...";
            double[,] slopeGrid = null;

            // Works on the smoothed grid with the source's null value and pixel size.
            _e2d = new SurfaceLib.HelperCode.ElevationGridToDirectionalSlope(
                _smoothedSourceGrid, _sourceLayer.GridLayer.NullValue,
                _sourceLayer.GridLayer.PixelSize);

            _e2d.ProcessingCompletededEvent += (sender2, args) =>
            {
                layer.BusyStatus.ShowBusyIndicator = false;
                // The indicator is hidden before the closing check, so it goes off in every case.
                // A closed editor then adds nothing to the map.
                if (_isClosing)
                    return;

                slopeGrid = _e2d.DirectionalSlopeGrid;
                if (slopeGrid == null)
                    return;

                // Envelope, UTM zone, hemisphere and null value come from the source grid so that
                // the slope raster lines up with it. The colours use whatever continuous color
                // table is selected at this moment.
                var rs = new RasterStore(MapLib.RasterDataTypes.Float, "DirectionalSlopeLayer")
                {
                    Envelope = _sourceLayer.GridLayer.Envelope,
                    UTMNS = _sourceLayer.GridLayer.UtmNS,
                    UTMZone = _sourceLayer.GridLayer.UtmZone,
                    ContinuousColorTable = MapLib.ColorTablesLib.SelectedContinuousColorTable(),
                    NullValue = _sourceLayer.GridLayer.NullValue,
                };
                rs.SetGrid(slopeGrid);
                layer.ResultRasterStore = rs;
                layer.ResultBitmap = RasterBitmapHelpers.CreateBitmapUsingContinuousColors(rs, true);
                MapControl.AddRasterData(SLOPE_LAYER_NAME, layer.ResultRasterStore.Envelope, layer.ResultBitmap);
                // Opacity is held in percent, so 75 becomes 0.75.
                MapControl.SetLayerOpacity(SLOPE_LAYER_NAME, layer.Opacity / 100d);
            };
            // Starts the computation with the layer's SlopeDirection, the string "m" and
            // BackSlopesNegative. The result comes back through the handler above.
            _e2d.CreateSlopeSurface(layer.SlopeDirection, "m", layer.BackSlopesNegative);

        }

        //*****************************************************************
        public void Update(bool surfacesChanged)
        {
            // Update() resets _isClosing itself, so this guard is what keeps a call arriving after
            // OnClosing from starting a new run.
            if (_isClosing)
                return;
            if (surfacesChanged)
            {
                // Clearing the source alone would be enough, because the work step clears the
                // smoothed grid as well, but both are reset by the next Update.
                _sourceStale = true;
            }
            Update();
        }

        //*****************************************************************
        public override void Clear()
        {
            // Called at the start of every Update and from the window's Closed handler.
            MapControl.DeleteRasterLayer(SLOPE_LAYER_NAME);
        }

        //*****************************************************************
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var layer = Layer as DirectionalSlopeData;

            base.OnLayerPropertyChanged(sender, args);

            switch (args.PropertyName)
            {
                case "PreprocessingSmoothingSteps":
                    // Only the smoothing cache is dropped, by the next Update. The change shows up
                    // then, so Apply has to be pressed.
                    _smoothedStale = true;
                    break;
                case "Opacity":
                    // The new opacity applies at once to the layer on the map without
                    // recalculation, using the same percent-to-fraction conversion as calculate.
                    MapControl.SetLayerOpacity(SLOPE_LAYER_NAME, layer.Opacity / 100d);
                    break;
            }
        }

        //******************************************************************
        public override System.Windows.Window CreateControlWindow()
        {
            // The layer becomes the window's DataContext, and the window reaches this editor again
            // through the layer's Editor property.
            return new WindowDirectionalSlope { DataContext = Layer, Owner = ParentWindow };
        }

        //*****************************************************************
        /// <summary>
        /// called on close editor window
        /// </summary>
        public void OnClosing()
        {
            // Calling this twice, as the window's close button path does, only repeats the same
            // settings.
            _isClosing = true;
            // CancelAsync only raises a request. What keeps results off the map is the closing
            // flag checked in the completion handlers.
            if (_worker != null)
                _worker.CancelAsync();
            Layer.BusyStatus.ShowBusyIndicator = false;
        }
    }
}
