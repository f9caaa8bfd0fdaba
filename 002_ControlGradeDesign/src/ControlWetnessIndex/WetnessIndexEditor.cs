/*
 * Computes a slope, flow direction, catchment area or wetness index grid from the project's active
 * elevation surfaces on a background worker, and shows it as a temporary raster layer on the map.
 * Update takes a snapshot of three cached grids. On the worker it builds whatever is missing
 * (first the source raster, then the smoothed grid) and picks the output kind from WetnessOutput;
 * on completion it stores the caches back and draws the result. The caches persist across runs: a
 * surface change drops all three, a smoothing change drops only the smoothed grid, and an output
 * change reuses both. Only the most recently started worker may publish its result.
 */
using System;
using System.Collections.Generic;
using System.Threading;


using ControlLayerManagement;
using ControlLayerManagement.Models;
using static ControlLayerManagement.Commands;
using MapLib;
using ControlOverlays;
using Mapper;
using ComponentBackgroundWorker = System.ComponentModel.BackgroundWorker;
using DoWorkEventArgs = System.ComponentModel.DoWorkEventArgs;
using RunWorkerCompletedEventArgs = System.ComponentModel.RunWorkerCompletedEventArgs;
using System.ComponentModel;

namespace ControlWetnessIndex
{
    public class WetnessIndexEditor : OverlayEditor
    {
        /// <summary>
        /// This is the map layer key that Clear deletes and the completion handler adds; both must
        /// use the same name.
        /// </summary>
        public const string WETNESS_INDEX_LAYER_NAME = "Wetness Index Layer (Temporary)";

        /// <summary>
        /// These are cached between runs and cleared by Update(bool) or OnLayerPropertyChanged.
        /// </summary>
        private RasterStore _sourceRasterStore;
        private double[,] _sourceGrid;
        /// <summary>
        /// Assigned on the worker thread to the grid that is fed into the computation; in the code
        /// shown it equals the smoothed grid.
        /// </summary>
        private double[,] _filteredSourceGrid;
        private double[,] _smoothedSourceGrid;
        /// <summary>
        /// Set by OnClosing and cleared by each Update; Update(bool) and each run's completion
        /// check it before doing any work.
        /// </summary>
        private volatile bool _isClosing;
        /// <summary>
        /// Holds the worker whose result may be published; a newer Update replaces it, which turns
        /// earlier runs' completions into no-ops.
        /// </summary>
        private ComponentBackgroundWorker _worker;

        public WetnessIndexEditor(Mapper.MapControl mapper, WetnessIndexData layer)
            : base(mapper, layer)
        {
        }

        public RasterStore ResultRasterStore 
        { 
            get 
            { 
                return (Layer as WetnessIndexData).ResultRasterStore; 
            } 
        }

        public override void Update()
        {
            // A fresh Update clears the closing flag, so the editor can run again after OnClosing.
            _isClosing = false;
            WetnessIndexData data = Layer as WetnessIndexData;
            // The previous output is removed from both the map and the data straight away, so
            // nothing stale is shown while the new run works.
            Clear();
            data.ResultRasterStore = null; 
            data.ResultBitmap = null; 

            double[,] wetness = null;

            // The worker fills these locals rather than the fields. The completion handler copies
            // them back only if this worker is still current, so an outdated run cannot overwrite
            // newer caches.
            var sourceRasterStore = _sourceRasterStore;
            var unsmoothedGrid = _sourceGrid;
            var smoothedSourceGrid = _smoothedSourceGrid;

            ComponentBackgroundWorker worker = new ComponentBackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;

            data.BusyStatus.ShowBusyIndicator = true;
            data.BusyStatus.BusyIndicatorProgressValue = 0;

            worker.DoWork += (sender, e) =>
            {
                // With no cached raster, the source is built from the active real surfaces:
                // several are merged, a single one is used directly, and with none the raster
                // stays null.
                if (sourceRasterStore == null)
                {
                    data.BusyStatus.BusyIndicatorText = "Preprocessing elevations...";
                    List<ElevationLayerVariables> elevationLayerVariables = data.GetActiveRealSurfaces();

                    // build source raster store
                    if (elevationLayerVariables.Count > 1)
                    {
                        ElevationLayerVariables combinedSurface = ElevationLayerVariables.CombineSurfaces(elevationLayerVariables);
                        sourceRasterStore = combinedSurface.GridLayer.ToRasterStore("Serialized Grid");
                    }
                    else if (elevationLayerVariables.Count == 1)
                    {
                        sourceRasterStore = elevationLayerVariables[0].GridLayer.ToRasterStore("Serialized Grid");
                    }

                    // A new source makes any smoothed grid from the earlier surfaces invalid.
                    unsmoothedGrid = sourceRasterStore != null ? sourceRasterStore.GetGrid() : null;
                    smoothedSourceGrid = null;
                }

                // With no active surface, wetness stays null, so the completion handler only hides
                // the busy indicator and stores the empty caches.
                if (sourceRasterStore == null)
                {
                    return;
                }

                // multiple smoothing operations are more effective than one larger smoothing operation
                if (smoothedSourceGrid == null)
                {
                    double[,] sourceGrid = unsmoothedGrid;
                    // Each pass smooths the previous result, so 5 steps smooth the source five
                    // times; a count of 0 or less keeps the unsmoothed grid.
                    if (data.PreprocessingSmoothingSteps > 0)
                    {
                        data.BusyStatus.BusyIndicatorText = "Smoothing elevations...";
                        for(int i = 0; i < data.PreprocessingSmoothingSteps; i++)
                        {
                            sourceGrid = ElevationLayerVariables.Smooth(sourceGrid, sourceRasterStore.NullValue, new CancellationToken());
                        }
                    }

                    smoothedSourceGrid = sourceGrid;
                }

                _filteredSourceGrid = smoothedSourceGrid;

                data.BusyStatus.BusyIndicatorText = "Creating hillslope wetness index...";

                // Values not listed fall through to the wetness index branch. CatchmentArea calls
                // the same routine with its flag set, which returns the log of the accumulated
                // area instead of the index.
                switch (data.WetnessOutput)
                {
                    case WetnessOutputs.Slope:
                        // The minimum and maximum are double.MinValue and double.MaxValue, so the
                        // clip mode leaves every slope value as it is.
                        wetness = ElevationLayerVariables.GetSlopeGrid(_filteredSourceGrid, sourceRasterStore.NullValue, null, sourceRasterStore.CellWidth, double.MinValue, double.MaxValue,
                            RangeClipMode.ClipToBothMinAndMaximum, false, false, false);
                        break;
                    case WetnessOutputs.MaxSlopeDirection:
                        wetness = ElevationLayerVariables.GetMaxSlopeDirectionsGrid(_filteredSourceGrid, sourceRasterStore.NullValue, false);
                        break;
                    case WetnessOutputs.CatchmentArea:
                        wetness = ControlWetnessIndex.WetnessIndex.GetWetnessIndex(_filteredSourceGrid, sourceRasterStore.NullValue, true);
                        break;
                    case WetnessOutputs.WetnessIndex:
                    default:
                        wetness = ControlWetnessIndex.WetnessIndex.GetWetnessIndex(_filteredSourceGrid, sourceRasterStore.NullValue, false);
                        break;
                }
            };

            // BackgroundWorker raises this event on the starting thread when that thread has a
            // synchronization context, as the UI thread does, so the map calls below run there.
            worker.RunWorkerCompleted += (sender, e) =>
            {
                // A stale run exits here without touching the busy indicator or the caches, which
                // belong to the newer worker.
                if (_worker != worker)
                    return;
                data.BusyStatus.ShowBusyIndicator = false;
                _worker = null;
                // The caches are saved before the closing and null checks, so finished
                // preprocessing is kept even when nothing is drawn.
                _sourceRasterStore = sourceRasterStore;
                _sourceGrid = unsmoothedGrid;
                _smoothedSourceGrid = smoothedSourceGrid;
                if (_isClosing)
                {
                    return;
                }

                if (wetness == null)
                {
                    return;
                }

                // The result copies the UTM settings, envelope and null value from the source, so
                // it lines up with the source cell for cell; it is rendered with the grey-scale
                // table.
                RasterStore rasterStore = new RasterStore(RasterDataTypes.Double, "Wetness index (temp)")
                {
                    UTMNS = sourceRasterStore.UTMNS,
                    UTMZone = sourceRasterStore.UTMZone,
                    ContinuousColorTable = ColorTablesLib.DefaultGreyScaleContinuousColorTable(),
                    ColorTableList = null,
                    Envelope = sourceRasterStore.Envelope,
                    NullValue = sourceRasterStore.NullValue
                };

                rasterStore.SetGrid(wetness);

                data.ResultRasterStore = rasterStore;
                data.ResultBitmap = RasterBitmapHelpers.CreateBitmapUsingContinuousColors(rasterStore, true);

                MapControl.AddRasterData(WETNESS_INDEX_LAYER_NAME, data.ResultRasterStore.Envelope, data.ResultBitmap);
                // Opacity is divided by 100, so an Opacity of 40 gives the map layer 0.4.
                MapControl.SetLayerOpacity(WETNESS_INDEX_LAYER_NAME, data.Opacity / 100.0);
            };

            _worker = worker;
            worker.RunWorkerAsync();
        }

        public void Update(bool surfacesChanged)
        {
            // After OnClosing, surface changes are ignored until a plain Update runs again.
            if (_isClosing)
            {
                return;
            }

            if (surfacesChanged)
            {
                _sourceRasterStore = null;
                _sourceGrid = null;
                _smoothedSourceGrid = null;
            }
            Update();
        }

        public override void Clear()
        {
            MapControl.DeleteRasterLayer(WETNESS_INDEX_LAYER_NAME);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            WetnessIndexData data = Layer as WetnessIndexData;
            base.OnLayerPropertyChanged(sender, args);

            // Keeps the source raster but discards the smoothed grid, so the next run smooths the
            // cached unsmoothed grid again.
            if (args.PropertyName == "PreprocessingSmoothingSteps")
            {
                _smoothedSourceGrid = null;
                Update();
            }
            else if (args.PropertyName == "WetnessOutput")
            {
                // Changing the output kind affects only the final step, so both cached grids are
                // reused.
                Update();
            }
            else if (args.PropertyName == "Opacity")
            {
                // Opacity is applied to the existing map layer without recomputing anything.
                MapControl.SetLayerOpacity(WETNESS_INDEX_LAYER_NAME, data.Opacity / 100.0);
            }
        }

        public override System.Windows.Window CreateControlWindow()
        {
            return new WindowWetnessIndex() { DataContext = Layer, Owner = ParentWindow };
        }

        public void OnClosing()
        {
            // The flag is set before cancelling, so a completion arriving afterwards skips
            // drawing. CancelAsync only sets CancellationPending, which the work shown never
            // reads, so a running computation still finishes.
            _isClosing = true;

            if(_worker != null)
            {
                _worker.CancelAsync();
            }

            // Hidden now rather than when the running worker completes.
            Layer.BusyStatus.ShowBusyIndicator = false;
        }
    }
}
