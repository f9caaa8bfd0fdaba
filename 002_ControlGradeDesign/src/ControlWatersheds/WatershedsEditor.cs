/*
 * Runs watershed segmentation on a BackgroundWorker and shows the resulting zones as a temporary
 * raster layer on the map. Update copies the cached source layer and grids into locals. DoWork
 * fills in whatever is missing (combining active surfaces, smoothing) and then segments and
 * shuffles the zones. The completion handler writes the caches back and builds the raster store,
 * bitmap and map layer. Property changes decide how much cache to drop: a smoothing change drops
 * the smoothed grid, a method change keeps both, and Update(true) drops everything. Only the most
 * recently started worker may publish results.
 */
using ControlLayerManagement.Models;
using ControlOverlays;
using Mapper;
using MapLib;
using SurfaceLib.Watersheds;
using System.ComponentModel;

namespace ControlWatersheds
{
    /// <summary>
    /// Splits the active real surfaces into watersheds in the background with the chosen
    /// SurfaceLib.Watersheds method and shows the zones as a temporary raster. The combined source
    /// and smoothed grids are cached between runs.
    /// </summary>
    public class WatershedsEditor : OverlayEditor
    {
        /// <summary>
        /// The map layer is added, deleted and restyled by this name, so Clear removes exactly this
        /// layer.
        /// </summary>
        public const string WATERSHEDS_LAYER_NAME = "Watersheds Layer (Temporary)";

        private ElevationLayerVariables _sourceLayer = null;
        private double[,] _sourceGrid = null;
        private double[,] _smoothedSourceGrid = null;
        /// <summary>
        /// Set by OnClosing and read by Update(bool) and the completion handler to stop a finished
        /// run from drawing.
        /// </summary>
        private volatile bool _isClosing = false;
        private BackgroundWorker _worker = null;

        public WatershedsEditor(MapControl mapper, WatershedsData layer)
            : base(mapper, layer)
        { }

        /// <summary>
        /// Values that are not listed fall through to Rainfall.
        /// </summary>
        public static IWatershedSegmentation CreateSegmentation(WatershedsMethod method)
        {
            switch (method)
            {
                case WatershedsMethod.Immersion:
                    return new WatershedsImmersion();
                case WatershedsMethod.Solneto:
                    return new WatershedsSolneto();
                case WatershedsMethod.Rainfall:
                default:
                    return new WatershedsRainfall();
            }
        }

        public override void Update()
        {
            // A fresh Update after OnClosing clears the flag so its result can be shown again.
            _isClosing = false;
            var data = Layer as WatershedsData;

            // Removes the old layer and result first, so a stale picture is never shown while the
            // new run works.
            Clear();
            data.ResultRasterStore = null;
            data.ResultBitmap = null;

            double[,] zones = null;
            var method = data.Method;

            // The worker reads and writes only these locals; the fields change only in the
            // completion handler, on the thread that started the worker.
            var sourceLayer = _sourceLayer;
            var sourceGrid = _sourceGrid;
            var smoothedSourceGrid = _smoothedSourceGrid;

            var worker = new BackgroundWorker()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true,
            };

            var busy = data.BusyStatus;
            busy.ShowBusyIndicator = true;
            busy.BusyIndicatorProgressValue = 0;

            worker.DoWork += (sender, e) =>
            {
                // If the cache is empty, several surfaces are combined, a single surface is used
                // as is, and with none the run returns leaving zones null. A new source also
                // invalidates the smoothed grid.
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
                    if (data.PreprocessingSmoothingSteps > 0)
                    {
                        busy.BusyIndicatorText = "Smoothing elevations...";
                        // Each pass smooths the output of the previous pass; 3 steps give
                        // Smooth(Smooth(Smooth(grid))).
                        for (int p = 0; p < data.PreprocessingSmoothingSteps; p++)
                            gridTemp = ElevationLayerVariables.Smooth(gridTemp, sourceLayer.GridLayer.NullValue);
                    }
                    smoothedSourceGrid = gridTemp;
                }

                busy.BusyIndicatorText = "Finding watersheds...";
                var nullValue = sourceLayer.GridLayer.NullValue;
                var (result, maxZone) = CreateSegmentation(method).GetWatersheds(smoothedSourceGrid, nullValue);
                // Zones run from 0 to maxZone; shuffling keeps neighbouring zones apart in colour.
                zones = WatershedsHelpers.ShuffleWatersheds(result, nullValue, maxZone + 1);
            };

            worker.RunWorkerCompleted += (sender, e) =>
            {
                // A newer Update has replaced _worker, so this run's result and caches are
                // discarded.
                if (_worker != worker)
                    return;
                busy.ShowBusyIndicator = false;
                _worker = null;
                // Caches are saved even when closing or when zones is null, so the next run can
                // reuse the combined and smoothed grids.
                _sourceLayer = sourceLayer;
                _sourceGrid = sourceGrid;
                _smoothedSourceGrid = smoothedSourceGrid;
                if (_isClosing || e.Error != null || zones == null)
                    return;

                // Georeference and null value are copied from the source grid so the zones line up
                // with the surface.
                var rasterStore = new RasterStore(RasterDataTypes.IntNC, "Watersheds (temp)")
                {
                    UTMNS = sourceLayer.GridLayer.UtmNS,
                    UTMZone = sourceLayer.GridLayer.UtmZone,
                    Envelope = sourceLayer.GridLayer.Envelope,
                    NullValue = sourceLayer.GridLayer.NullValue,
                    ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable(),
                    ColorTableList = null,
                };
                rasterStore.SetGrid(zones);

                data.ResultRasterStore = rasterStore;
                data.ResultBitmap = RasterBitmapHelpers.CreateBitmapUsingContinuousColors(rasterStore, useHillshading: false);
                MapControl.AddRasterData(WATERSHEDS_LAYER_NAME, data.ResultRasterStore.Envelope, data.ResultBitmap);
                // Opacity is stored as a percentage; 50 becomes 0.5.
                MapControl.SetLayerOpacity(WATERSHEDS_LAYER_NAME, data.Opacity / 100.0);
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
            if (surfacesChanged)
            {
                // _sourceGrid does not need clearing, because a null _sourceLayer makes the worker
                // reload it.
                _sourceLayer = null;
                _smoothedSourceGrid = null;
            }
            Update();
        }

        public override void Clear()
        {
            MapControl.DeleteRasterLayer(WATERSHEDS_LAYER_NAME);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var data = Layer as WatershedsData;
            base.OnLayerPropertyChanged(sender, args);
            switch (args.PropertyName)
            {
                case nameof(WatershedsData.PreprocessingSmoothingSteps):
                    // Keeps the source grid, so only smoothing and segmentation run again.
                    _smoothedSourceGrid = null;
                    Update();
                    break;
                case nameof(WatershedsData.Method):
                    // Reuses both cached grids and reruns only the segmentation.
                    Update();
                    break;
                case nameof(WatershedsData.Opacity):
                    // Restyles the existing layer without recomputing.
                    MapControl.SetLayerOpacity(WATERSHEDS_LAYER_NAME, data.Opacity / 100.0);
                    break;
            }
        }

        public override System.Windows.Window CreateControlWindow()
        {
            return new WindowWatersheds() { DataContext = Layer, Owner = ParentWindow };
        }

        public void OnClosing()
        {
            _isClosing = true;
            // DoWork never checks CancellationPending, so the run still finishes; _isClosing is
            // what keeps its result off the map.
            if (_worker != null)
                _worker.CancelAsync();
            Layer.BusyStatus.ShowBusyIndicator = false;
        }
    }
}
