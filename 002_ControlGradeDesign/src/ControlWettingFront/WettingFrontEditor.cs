/*
 * Drives the temporary wetting front overlay for a WettingFrontData layer. Changes to Elevation
 * and Reversed, and explicit Update calls, go through a Throttle that runs recalculateWettingFront
 * with a cancellation token. The source raster is built once from the active real surfaces,
 * combining them when there are several, and is reused until Update(true) clears it. Each run
 * classifies cells against the elevation, stores the mask raster, bitmap, area and volume on the
 * layer data, and swaps the map layer on the UI thread.
 */
using CommonLib.HelperCode;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using Mapper;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using ControlWettingFront;
using System.ComponentModel;

namespace ControlWettingFront
{
    public class WettingFrontEditor : OverlayEditor
    {
        public const string WETTING_FRONT_LAYER_NAME = "Wetting Front Layer (Temporary)";

        /// <summary>
        /// Gathers Update calls into runs of recalculateWettingFront, and OnClosing cancels it.
        /// </summary>
        Throttle _updateThrottler;
        /// <summary>
        /// A cached source surface, where null means the next run rebuilds it from the project's
        /// surfaces.
        /// </summary>
        RasterStore _sourceRasterStore;

        WettingFrontData _data
        {
            get { return Layer as WettingFrontData; }
        }

        public WettingFrontEditor(MapControl mapper, WettingFrontData layer)
            : base(mapper, layer)
        {
            _updateThrottler = new Throttle(50, recalculateWettingFront, false);
        }
        #region methods
        private void recalculateWettingFront(CancellationToken cancellationToken)
        {
            // Rebuilding also refreshes the elevation range on the layer data, so the range
            // changes only when the cache has been invalidated.
            if (_sourceRasterStore == null)
            {
                List<ElevationLayerVariables> elevationLayers = updateSurfacesRange();

                cancellationToken.ThrowIfCancellationRequested();

                // Several active surfaces are merged through CombineSurfaces. With none, the cache
                // stays null and the else branch below clears the overlay and the results.
                if (elevationLayers.Count > 1)
                {
                    ElevationLayerVariables combinedSurface = ElevationLayerVariables.CombineSurfaces(elevationLayers);

                    cancellationToken.ThrowIfCancellationRequested();

                    _sourceRasterStore = combinedSurface.GridLayer.ToRasterStore("Serialized Grid");
                }
                else if (elevationLayers.Count == 1)
                {
                    _sourceRasterStore = elevationLayers[0].GridLayer.ToRasterStore("Serialized Grid");
                }
            }

            if (_sourceRasterStore != null)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The elevation and Reversed flag are read when the run starts, so a run uses the
                // values current at that time.
                createWettingFront(_sourceRasterStore, _data.WettingFrontElevation, _data.Reversed, cancellationToken);
            }
            else
            {
                Clear();
                _data.ResultRasterStore = null;
                _data.ResultBitmap = null;
            }
        }

        /// <summary>
        /// Does not calculate directly, because the throttle gathers calls made in quick
        /// succession.
        /// </summary>
        public override void Update()
        {
            _updateThrottler.Kick();
        }
        /// <summary>
        /// Pass true after the set of surfaces or their grids has changed, so the next run rebuilds
        /// the source raster and the elevation range.
        /// </summary>
        public void Update(bool surfacesChanged)
        {
            if (surfacesChanged)
            {
                _sourceRasterStore = null;
            }
            Update();
        }
        public override void Clear()
        {
            MapControl.DeleteRasterLayer(WETTING_FRONT_LAYER_NAME);
        }
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // The base handler runs first for every property, and only these three names get extra
            // handling.
            base.OnLayerPropertyChanged(sender, args);
            switch (args.PropertyName)
            {
                case "WettingFrontElevation":
                    // These properties require the wetting front to be recalculated
                    Update();
                    break;
                case "TemporaryOpacity":
                    // Changes only the opacity of the existing layer, with no recalculation, e.g.
                    // TemporaryOpacity 60 sets 0.6.
                    MapControl.SetLayerOpacity(WETTING_FRONT_LAYER_NAME, _data.TemporaryOpacity / 100);
                    break;
                case "Reversed":
                    Update();
                    break;
                default:
                    break;
            }
        }

        public override System.Windows.Window CreateControlWindow()
        {
            // The returned window is bound to this layer's data and owned by ParentWindow, but is
            // not shown here.
            return new WindowWettingFront()
            {
                Data = Layer as WettingFrontData,
                Owner = ParentWindow
            };
        }
        /// <summary>
        /// Updates the surfaces range.
        /// </summary>
        private List<ElevationLayerVariables> updateSurfacesRange()
        {
            List<ElevationLayerVariables> elevationSurfaces = _data.GetActiveRealSurfaces();
            if (elevationSurfaces.Count > 0)
            {
                // Starting from the extreme doubles lets the first surface set both bounds, e.g.
                // surfaces spanning 100..120 and 95..110 give 95 and 120.
                double minimumElevation = Double.MaxValue;
                double maximumElevation = Double.MinValue;
                foreach (ElevationLayerVariables elevationSurface in elevationSurfaces)
                {
                    if (elevationSurface.GridLayer.Stats.Maximum > maximumElevation)
                        maximumElevation = elevationSurface.GridLayer.Stats.Maximum;
                    if (elevationSurface.GridLayer.Stats.Minimum < minimumElevation)
                        minimumElevation = elevationSurface.GridLayer.Stats.Minimum;
                }
                // The midpoint is stored before the bounds change, so it is clamped first to the
                // old range and then to the new one by the bound setters. For 95 and 120 it is
                // 107.5.
                if (_data.WettingFrontElevation < -999999)
                    _data.WettingFrontElevation = 0.5 * (minimumElevation + maximumElevation);
                _data.ElevationMinimum = minimumElevation;
                _data.ElevationMaximum = maximumElevation;
            }
            return elevationSurfaces;
        }
        private void createWettingFront(RasterStore sourceSurface, double elevation, bool reversed, CancellationToken cancellationToken)
        {
            // Works on a clone, so the cached source grid is never overwritten by the mask.
            RasterStore surface = sourceSurface.Clone();

            int progress = 0;
            int columnCount = surface.ColumnCount;
            int rowCount = surface.RowCount;
            int totalCellCount = rowCount * columnCount;
            double nullValue = surface.NullValue;
            double[,] grid = surface.GetGrid();
            // Cells start at 255 and matched cells become 1, so null and unmatched cells share the
            // value 255.
            double[,] gridNew = GridHelpers.InitializeGridWithValue<double>(columnCount, rowCount, 255);
            int submergedPixels = 0;
            int processedCount = 0;
            // Each column adds its own depth sum here, so no floating-point total is shared
            // between threads.
            var depthTotals = new ConcurrentBag<double>();
            try
            {
                Parallel.For(0, columnCount, x =>
                {
                    double depthTotal = 0;

                    for (int y = 0; y < rowCount; y++)
                    {
                        if (grid[x, y] != nullValue)
                        {
                            // Cancellation is checked for every non-null cell, so a cancelled run
                            // stops partway through a column.
                            cancellationToken.ThrowIfCancellationRequested();
                            // Normal mode marks cells at or below the elevation and Reversed marks
                            // cells at or above it, with both bounds inclusive.
                            if (reversed ? grid[x, y] >= elevation : grid[x, y] <= elevation)
                            {
                                gridNew[x, y] = 1;
                                // Depth is the absolute gap to the elevation, so it stays positive
                                // in both modes, e.g. cells at 9.5 and 9.0 under elevation 10 add
                                // 1.5.
                                depthTotal += Math.Abs(elevation - grid[x, y]);
                                Interlocked.Increment(ref submergedPixels);
                            }
                        }
                        // Every cell is counted, null or not, so the percentage reaches 100 only
                        // when all cells have been visited.
                        Interlocked.Increment(ref processedCount);
                    }
                    depthTotals.Add(depthTotal);

                    // An integer percentage, e.g. 250 of 1,000 cells gives 25.
                    int progressComplete = (100 * processedCount) / totalCellCount;
                    if (progressComplete > progress)
                    {
                        progress = progressComplete;
                    }
                });
            }
            catch (AggregateException e) when (e.InnerException is OperationCanceledException)
            {
                // When Parallel.For cancels, it wraps the exception in an AggregateException
                // So we unwrap it to get a clean cancellation
                throw e.InnerException;
            }
            cancellationToken.ThrowIfCancellationRequested();
            surface.RasterDataType = RasterDataTypes.GridFloat;
            surface.SetGrid(gridNew);
            surface.ColorTableList = null;
            cancellationToken.ThrowIfCancellationRequested();
            surface.ContinuousColorTable = ColorTablesLib.DefaultGreyScaleContinuousColorTable();

            cancellationToken.ThrowIfCancellationRequested();
            RasterStore ras = surface;
            ras.ColorTableList = null;
            ras.ContinuousColorTable = ColorTablesLib.DefaultGreyScaleContinuousColorTable();

            // The results are stored on the data before the map is touched.
            _data.ResultRasterStore = ras;
            _data.ResultBitmap = ras.CreateBitmapUsingContinuousColors(useHillShade: true);

            // Map calls are moved onto the UI thread, and the null-conditional calls skip them
            // when MapControl is null.
            DispatcherHelper.RunOnUI(() =>
            {
                MapControl?.DeleteRasterLayer(WETTING_FRONT_LAYER_NAME);
                MapControl?.AddRasterData(WETTING_FRONT_LAYER_NAME, ras.Envelope, _data.ResultBitmap);
                MapControl?.SetLayerOpacity(WETTING_FRONT_LAYER_NAME, _data.TemporaryOpacity / 100);
            });

            // Area is the matched cells times the cell area, and volume is the summed depth times
            // the cell area. With the example above and CellArea 4, area is 8 and volume 6.
            // DefaultIfEmpty gives 0 for a raster with no columns.
            _data.SubmergedArea = submergedPixels * surface.CellArea;
            _data.SubmergedVolumeM3 = depthTotals.DefaultIfEmpty(0).Sum() * surface.CellArea;
        }
        /// <summary>
        /// Called when control is being closed.
        /// </summary>

        public void OnClosing()
        {
            // Stops any pending or running recalculation and hides the layer's busy indicator.
            _updateThrottler.Cancel();
            Layer.BusyStatus.ShowBusyIndicator = false;
        }

        #endregion
    }
}
