/*
 * Computes an aspect raster on a background worker and shows it on the map as a temporary raster
 * layer. Update chooses the active real surfaces, merging several into one, smooths the grid the
 * configured number of times and derives max-slope directions. When the worker completes, it
 * builds a raster store with a hemisphere-specific grey colour table, stores the raster and its
 * bitmap on the layer data, and adds it to the map. The source layer, raw grid and smoothed grid
 * are cached between runs. Update(bool) and a smoothing change clear parts of that cache so that
 * only the stages needing it are redone.
 */
using ControlGradeDesign.HelperCode;
using static ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using ControlOverlays;
using Mapper;
using MapLib;
using System.ComponentModel;


namespace ControlAspect
{
    public class AspectEditor : OverlayEditor
    {
        public const string ASPECT_LAYER_NAME = "Aspect Layer (Temporary)";

        /// <summary>
        /// Cached between runs. Null forces the next Update to gather and combine the active
        /// surfaces again.
        /// </summary>
        private ElevationLayerVariables _sourceLayer = null;
        private double[,] _sourceGrid = null;
        /// <summary>
        /// Cached smoothed grid. Null makes the next Update smooth the raw grid again without
        /// re-reading the surfaces.
        /// </summary>
        private double[,] _smoothedSourceGrid = null;
        /// <summary>
        /// Set by OnClosing. Once it is true, a finishing calculation still writes back the caches
        /// but adds nothing to the map, and Update(bool) returns without doing anything.
        /// </summary>
        private volatile bool _isClosing = false;
        /// <summary>
        /// The most recently started worker. Completions from any older worker are ignored.
        /// </summary>
        private BackgroundWorker _worker = null;

        public AspectEditor(MapControl mapper, AspectData layer)
            : base(mapper, layer)
        { }

        public RasterStore ResultRasterStore => (Layer as AspectData).ResultRasterStore;

        public override MappingCursorType CreateCursor
        {
            get { return MappingCursorType.Default; }
        }

        public override MappingCursorType EditCursor
        {
            get { return MappingCursorType.Default; }
        }

        public override void Update()
        {
            // A direct call to Update clears the closing flag, so an explicit refresh after
            // OnClosing runs normally.
            _isClosing = false;
            var data = Layer as AspectData;

            // Removes the previous aspect layer from the map and clears the old results before
            // recalculating.
            Clear();

            data.ResultRasterStore = null;
            data.ResultBitmap = null;

            double[,] aspect = null;
            // The worker works on local copies of the caches. They are written back only in the
            // completion handler, and only if this worker is still the current one.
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
                // The source is rebuilt only when the cache was cleared. Several active surfaces
                // are merged and a single one is used directly. With none, the work ends with
                // aspect still null, so nothing is shown.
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
                    // A new source invalidates any smoothed grid left from a previous source.
                    smoothedSourceGrid = null;
                }
                if (smoothedSourceGrid == null)
                {
                    var gridTemp = sourceGrid;
                    // Each pass smooths the output of the previous pass, so five steps apply
                    // Smooth five times in sequence. With zero steps, the raw grid is used
                    // unchanged.
                    if (data.PreprocessingSmoothingSteps > 0)
                    {
                        busy.BusyIndicatorText = "Smoothing elevations...";
                        for (int p = 0; p < data.PreprocessingSmoothingSteps; p++)
                            gridTemp = ElevationLayerVariables.Smooth(gridTemp, sourceLayer.GridLayer.NullValue);
                    }
                    smoothedSourceGrid = gridTemp;
                }

                busy.BusyIndicatorText = "Calculating aspect...";
                aspect = ElevationLayerVariables.GetMaxSlopeDirectionsGrid(
                     smoothedSourceGrid, sourceLayer.GridLayer.NullValue, true, true);
            };

            worker.RunWorkerCompleted += (sender, e) =>
            {
                // A newer Update has replaced this worker, so its results are discarded instead of
                // overwriting the newer run.
                if (_worker != worker)
                    return;
                busy.ShowBusyIndicator = false;
                _worker = null;
                // The caches are written back even while closing, so a later run can reuse them.
                _sourceLayer = sourceLayer;
                _sourceGrid = sourceGrid;
                _smoothedSourceGrid = smoothedSourceGrid;
                if (_isClosing)
                    return;

                // Aspect stays null when no active surface was found.
                if (aspect == null)
                    return;

                // The raster takes its UTM zone, envelope and null value from the source surface,
                // so it lines up with the elevation cells it was derived from.
                var rasterStore = new RasterStore(RasterDataTypes.IntNC, "Aspect (temp)")
                {
                    UTMNS = sourceLayer.GridLayer.UtmNS,
                    UTMZone = sourceLayer.GridLayer.UtmZone,
                    Envelope = sourceLayer.GridLayer.Envelope,
                    NullValue = sourceLayer.GridLayer.NullValue,
                };
                rasterStore.SetGrid(aspect);
                rasterStore.ColorTableList = null;
                // A hemisphere of "N" gets the northern grey table, and any other value gets the
                // southern one.
                rasterStore.ContinuousColorTable = rasterStore.UTMNS == "N" ?
                    ColorTablesLib.GreyScaleAspectContinuousColorTableNorthernHemisphere() :
                    ColorTablesLib.GreyScaleAspectContinuousColorTableSouthernHemisphere();

                data.ResultRasterStore = rasterStore;
                data.ResultBitmap = RasterBitmapHelpers.CreateBitmapUsingContinuousColors(rasterStore, useHillshading: true);
                MapControl.AddRasterData(ASPECT_LAYER_NAME, data.ResultRasterStore.Envelope, data.ResultBitmap);
                // Opacity is held as a percentage, so 75 becomes 0.75 for the map.
                MapControl.SetLayerOpacity(ASPECT_LAYER_NAME, data.Opacity / 100.0);
            };

            _worker = worker;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Passing true drops the cached source layer and smoothed grid, so the next run re-reads
        /// the active surfaces. Passing false reuses them. The call is ignored while the window is
        /// closing.
        /// </summary>
        public void Update(bool surfacesChanged)
        {
            if(_isClosing)
                return;
            if (surfacesChanged)
            {
                _sourceLayer = null;
                _smoothedSourceGrid = null;
            }
            Update();
        }

        public override void Clear()
        {
            MapControl.DeleteRasterLayer(ASPECT_LAYER_NAME);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var data = Layer as AspectData;
            // The base handling runs first. A smoothing change then discards only the smoothed
            // grid, so the cached source is smoothed again. An opacity change only restyles the
            // existing layer, with no recomputation.
            base.OnLayerPropertyChanged(sender, args);
            switch (args.PropertyName)
            {
                case nameof(AspectData.PreprocessingSmoothingSteps):
                    this._smoothedSourceGrid = null;
                    Update();
                    break;

                case nameof(AspectData.Opacity):
                    MapControl.SetLayerOpacity(ASPECT_LAYER_NAME, data.Opacity / 100.0);
                    break;
            }
        }

        public override System.Windows.Window CreateControlWindow()
        {
            var window = new WindowAspect() { DataContext = Layer, Owner = ParentWindow };
            return window;
        }
        public void OnClosing()
        {
            _isClosing = true;
            // The DoWork handler does not poll for cancellation. The closing flag set above is
            // what keeps a finishing result off the map.
            if (_worker != null)
                _worker.CancelAsync();
            Layer.BusyStatus.ShowBusyIndicator = false;
        }

    }
}
