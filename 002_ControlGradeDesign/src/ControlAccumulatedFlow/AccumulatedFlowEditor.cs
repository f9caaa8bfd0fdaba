/*
 * Computes and displays an accumulated-flow raster for the project's active real surfaces and, on
 * request, turns it into lasting map output. Update builds SourceRasterStore from one surface or a
 * combination of several. createAccumulatedFlow then runs AccumulatedFlow.Accumulate on a worker
 * thread, stores the result in AccumulatedFlowData, and shows it as a temporary elevation layer
 * trimmed at the current threshold. Threshold changes only rebuild the displayed layer from the
 * stored result. The single temporary layer is tracked in _temporaryAccumulationLayer so Clear can
 * delete it before each redisplay.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using System.Windows;

using Mapper;

using SurfaceLib;
using SurfaceLib.HelperCode;

using ControlLayerManagement.Models;
using static ControlLayerManagement.Commands;

using ControlOverlays;
using ControlOverlays.HelperCode;
using ControlOverlays.Models;

using CommonLib;
using CommonLib.HelperCode;

using MapLib;

namespace ControlAccumulatedFlow
{
    public class AccumulatedFlowEditor : OverlayEditor
    {
        public const string LAYER_NAME = "AccumulatedFlow Layer (Temporary)";

        /// <summary>
        /// Set from OnClosing and read after the background calculation's await; volatile keeps
        /// that read current across threads.
        /// </summary>
        private volatile bool _isClosing;
        /// <summary>
        /// The temporary layer last added to the map. Clear deletes it and resets this to null, and
        /// displayResultRasterStore fills it again.
        /// </summary>
        private ElevationLayerVariables _temporaryAccumulationLayer;

        /// <summary>
        /// Kept across Update calls so the surface is not rebuilt each time; only Update(true)
        /// discards it.
        /// </summary>
        public RasterStoreFast SourceRasterStore { get; private set; }

        private AccumulatedFlowData _data => Layer as AccumulatedFlowData;

        public AccumulatedFlowEditor(MapControl mapper, AccumulatedFlowData layer)
            : base(mapper, layer)
        {
            // Restores the cached settings into the layer before any Update runs.
            CacheUtil.RestoreFromCache(layer);
        }

        public override void Update()
        {
            _isClosing = false;

            // Nulling the result forces createAccumulatedFlow to recalculate, because it skips the
            // calculation whenever a result is already stored.
            Clear();
            _data.ResultRasterStore = null;
            _data.ResultBitmap = null;

            if (SourceRasterStore == null)
            {
                List<ElevationLayerVariables> layers = _data.GetActiveRealSurfaces();
                // Several surfaces are merged into one before rasterizing. With none,
                // SourceRasterStore stays null and no calculation starts.
                if (layers.Count > 1)
                {
                    ElevationLayerVariables combinedSurface = ElevationLayerVariables.CombineSurfaces(layers);
                    SourceRasterStore = combinedSurface.GridLayer.ToRasterStore("Serialized Grid");

                }
                else if (layers.Count == 1)
                {
                    SourceRasterStore = layers[0].GridLayer.ToRasterStore("Serialized Grid");
                }
            }

            if (SourceRasterStore != null)
            {
                createAccumulatedFlow(SourceRasterStore);
            }
        }

        /// <summary>
        /// Redraws at the new threshold from the stored ResultRasterStore without recalculating, so
        /// a result must already exist.
        /// </summary>
        public void UpdateArea()
        {
            _isClosing = false;

            Clear();
            displayResultRasterStore(MapControl, _data, ref _temporaryAccumulationLayer);
        }

        public void Update(bool surfacesChanged)
        {
            if (surfacesChanged)
            {
                SourceRasterStore = null;
            }
            Update();
        }

        public override void Clear()
        {
            if (_temporaryAccumulationLayer != null)
            {
                var elevationLayers = _data.ProjVars.ElevationLayers;
                // Looks the layer up by reference first, then falls back to a NameOrId match in
                // case the list holds a different instance of the same layer.
                var layer = elevationLayers.FirstOrDefault(l => l == _temporaryAccumulationLayer) ??
                            elevationLayers.FirstOrDefault(l => l.NameOrId == _temporaryAccumulationLayer.NameOrId);
                var index = elevationLayers.IndexOf(layer);
                if (index != -1 && !IsInUnitTest)
                {
                    LayerDelete.Execute(Tuple.Create(elevationLayers, index), MapControl);
                }
                // The reference is forgotten even when no matching layer was found, so the next
                // display starts tracking afresh.
                _temporaryAccumulationLayer = null;
            }
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            switch (args.PropertyName)
            {
                // The percentage is the stored form of the threshold, so any change to it redraws
                // the layer, including one made through MinAccumulatedFlowArea.
                case "MinAccumulatedFlowPercentArea":
                    UpdateArea();
                    break;
                case "Opacity":
                    setLayerOpacity();
                    break;
                default:
                    break;
            }
        }

        private void setLayerOpacity()
        {
            if (_temporaryAccumulationLayer != null)
            {
                var elevationLayers = _data.ProjVars.ElevationLayers;
                var index = elevationLayers.IndexOf(_temporaryAccumulationLayer);
                // Applies the data's Opacity to the temporary layer at its current position in the
                // list.
                VisibilitySet.Execute(Tuple.Create(elevationLayers, index, _data.Opacity, false, (double?)null), MapControl);
            }
        }

        public override Window CreateControlWindow()
        {
            return new WindowAccumulatedFlow { DataContext = Layer, Owner = ParentWindow };
        }

        /// <summary>
        /// Called from Update. The calculation runs on a thread-pool thread, and the rest continues
        /// on the caller's context after the await.
        /// </summary>
        private async void createAccumulatedFlow(RasterStoreFast rasterStoreSurface)
        {
            try
            {
                if (_data.ResultRasterStore == null)
                {
                    using (_data.BusyStatus.Start("Creating accumulated flow..."))
                    {
                        RasterStoreFast result = null;
                        await Task.Run(() =>
                        {
                            // Pool threads are reused, so the name is set only on a thread that
                            // has none yet.
                            if (Thread.CurrentThread.Name == null)
                            {
                                Thread.CurrentThread.Name = "Accumulate flow calculator";
                            }
                            result = AccumulatedFlow.Accumulate(rasterStoreSurface, _data.BusyStatus.ProgressChangedEventHandler, _data.BusyStatus.CancellationToken);
                        });
                        // If the window closed or a cancel was requested during the calculation,
                        // the result is discarded and no layer is added.
                        if (_isClosing || _data.BusyStatus.CancellationToken.IsCancellationRequested)
                        {
                            return;
                        }
                        _data.ResultRasterStore = result;
                    }
                }

                // Also reached when a result was already stored, which redisplays it without
                // recalculating.
                Clear();
                displayResultRasterStore(MapControl, _data, ref _temporaryAccumulationLayer);
            }
            catch (OperationCanceledException) { } // fine
        }

        private static ElevationLayerVariables makeAccumulationLayer(AccumulatedFlowData data, bool temporary)
        {
            // TrimRaster runs while the constructor argument is evaluated, before the initializer
            // reads data.ResultBitmap, so ElevationBitmap receives the freshly made bitmap.
            // TrimRaster assigns the clone's Grid, leaving the stored result's Grid property
            // untouched.
            var result = new ElevationLayerVariables(TrimRaster(data, data.ResultRasterStore.Clone()))
            {
                SurfaceType = SurfaceType.ContinuousColor,
                IsActive = true,
                IsTemporaryLayer = temporary,
                DisplayName = "Accumulated Flow",
                Opacity = data.Opacity,
                DataUnits = "SQUAREMETERS",
                ElevationBitmap = data.ResultBitmap
            };

            return result;
        }

        private static ElevationLayerVariables displayResultRasterStore(MapControl MapControl, AccumulatedFlowData data, ref ElevationLayerVariables previousLayer)
        {
            // Always temporary; OutputSurfaceLayer is the path that makes a lasting layer.
            var newLayer = makeAccumulationLayer(data, true);

            addLayerToMap(newLayer, MapControl);

            // This only replaces a null reference, so callers run Clear first to make the new
            // layer the tracked one.
            previousLayer = previousLayer ?? newLayer;

            return newLayer;
        }

        private static void addLayerToMap(ElevationLayerVariables newLayer, MapControl mapControl)
        {
            if (!IsInUnitTest)
            {
                // Skipped under unit tests, where the layer is built but not added to the map.
                LayerAddDesignElevation.Execute(Tuple.Create(newLayer, (ElevationLayerVariables)null, 0, true, (SerializableGridLayer)null), mapControl);
            }
        }

        public static RasterStoreFast TrimRaster(AccumulatedFlowData data, RasterStoreFast rasterStore)
        {
            var nullValue = rasterStore.NullValue;

            // Cells below the threshold become the null value; with a threshold of 99, a cell of
            // 50 is dropped and one of 120 is kept.
            rasterStore.Grid = GridHelpers.ReplaceIfValueLessThan(rasterStore.Grid, data.MinAccumulatedFlowArea, nullValue, nullValue);

            // data.ResultBitmap is used below
            data.ResultBitmap = rasterStore.CreateBitmapUsingContinuousColors(true);

            return rasterStore;
        }

        /// <summary>
        /// Removes the temporary layer first, then adds a non-temporary one. That layer is not
        /// tracked, so a later Clear leaves it on the map.
        /// </summary>
        public void OutputSurfaceLayer()
        {
            Clear();

            var newLayer = makeAccumulationLayer(_data, false);
            addLayerToMap(newLayer, MapControl);
        }

        /// <summary>
        /// Traces flow paths through the thresholded accumulation grid and adds them as a polyline
        /// overlay. The window calls this on a worker thread. SourceRasterStore must be set,
        /// because its grid and values are read.
        /// </summary>
        public void OutputFlowPaths()
        {
            var rasterStore = _data.ResultRasterStore;
            if (rasterStore == null)
            {
                return;
            }

            var valuesGrid = rasterStore.GetGrid();
            var nullValue = rasterStore.NullValue;
            var width = valuesGrid.GetLength(0);
            var height = valuesGrid.GetLength(1);
            var cellSize = rasterStore.CellWidth;
            var rasterExtents = rasterStore.Envelope;

            var elevationGrid = SourceRasterStore.GetGrid();

            // Applies the same threshold as the displayed layer, so paths run only through cells
            // that are shown.
            valuesGrid = GridHelpers.ReplaceIfValueLessThan(valuesGrid, _data.MinAccumulatedFlowArea, nullValue, nullValue);

            var flowPaths = new List<List<uint>>();

            // Marks the cells still available; each cell a trace steps into is cleared so no later
            // step enters it.
            var mask = GridHelpers.GetNonNullBitmaskFromGrid(valuesGrid, nullValue);

            var kvpsValueIndex = GridHelpers.GetNonNullValuesAndPositions(valuesGrid, nullValue);

            // Sort them so the first in the list (for popping off) is the largest
            kvpsValueIndex.Sort((x, y) => y.Value.CompareTo(x.Value));

            // The eight neighbours, as paired x and y offsets.
            var xOffsets = new[] { -1, -1, -1, 0, 0, 1, 1, 1 };
            var yOffsets = new[] { -1, 0, 1, -1, 1, -1, 0, 1 };

            // Each pass starts a path at the largest remaining value and follows neighbours whose
            // values never rise above the previous one.
            while (kvpsValueIndex.Count > 0)
            {
                var kvp = kvpsValueIndex[0];
                var index = kvp.Key;

                var last = kvp.Value;

                kvpsValueIndex.RemoveAt(0);

                var point = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(width, height, index);

                var indices = new List<uint>
                {
                    index
                };

                var stillFlowing = true;
                try
                {
                    while (stillFlowing)
                    {
                        var nextPointIndex = -1;
                        var maxHeight = double.MinValue;

                        for (var i = 0; i < 8; i++)
                        {
                            var x = point.X + xOffsets[i];
                            var y = point.Y + yOffsets[i];

                            if (x < 0 || y < 0 || x >= width || y >= height)
                            {
                                continue;
                            }

                            var idx = (int)BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(width, x, y);
                            if (!mask[idx])
                            {
                                continue;
                            }

                            var currentHeight = valuesGrid[x, y];
                            // A neighbour qualifies if its value is not above the previous cell's;
                            // of those, the strictly largest wins, and ties keep the first in
                            // offset order. Example: with last at 500 and neighbours 480, 520 and
                            // 500 in that order, 520 is skipped, 480 is taken, and then 500
                            // replaces it.
                            if (currentHeight > last || currentHeight <= maxHeight)
                            {
                                continue;
                            }

                            var currentSurfaceHeight = elevationGrid[x, y];
                            maxHeight = currentHeight;
                            nextPointIndex = idx;
                        }

                        // No qualifying neighbour ends the path. A path is recorded only here, so
                        // one interrupted by an exception is dropped.
                        if (nextPointIndex < 0)
                        {
                            flowPaths.Add(indices);

                            stillFlowing = false;
                        }
                        else
                        {
                            indices.Add((uint)nextPointIndex);

                            mask[nextPointIndex] = false;

                            var kkp = kvpsValueIndex.Where(kv => kv.Key == nextPointIndex).FirstOrDefault();
                            // The visited cell is also removed from the start list so it never
                            // begins a path of its own.
                            kvpsValueIndex.Remove(kkp);

                            index = (uint)nextPointIndex;

                            point = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(width, height, index);

                            // The next step compares against the value just taken, which never
                            // exceeds the previous one.
                            last = maxHeight;
                        }
                    }
                }
                catch (Exception exc)
                {
                    Telemetry.TrackException(exc, false);
                    System.Console.WriteLine(exc.Message);
                }
            }

            if (flowPaths.Count > 0)
            {
                var aListOfPointLists = new List<List<XYZPoint>>(flowPaths.Count);

                try
                {
                    foreach (var path in flowPaths)
                    {
                        // Single-cell paths are skipped. The rest are converted from grid indices
                        // to UTM points and simplified with Douglas-Peucker at a tolerance of 1.
                        if (path.Count > 1)
                        {
                            var line = Shapes2DHelper.LineSimplifier.DouglasPeuckerReduction(path.Select(p =>
                                    RasterMorphs.GridPoint2UTM(cellSize, cellSize, rasterExtents, GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(width, height, p))).ToList(),
                                1);

                            // Refine path based on surface elevation, not value

                            var refinedLine = new List<XYZPoint>(line.Count);
                            foreach (var pt in line)
                            {
                                // Z comes from the source surface at each point; where no value is
                                // returned, it becomes 0.
                                refinedLine.Add(new XYZPoint(pt.X, pt.Y, RasterMorphs.GetRasterValue(SourceRasterStore, pt.X, pt.Y).GetValueOrDefault()));
                            }

                            // Orients each line from higher to lower ground: a line with first Z
                            // 100 and last Z 120 is reversed so it starts at 120.
                            if (refinedLine[refinedLine.Count - 1].Z > refinedLine[0].Z)
                            {
                                refinedLine.Reverse();
                            }

                            aListOfPointLists.Add(refinedLine);
                        }
                    }
                }
                catch (Exception exc)
                {
                    Telemetry.TrackException(exc, false);
                    System.Console.WriteLine(exc.Message);
                }

                // The path lists, grid width and height, and the result raster's UTM zone and
                // hemisphere go to CreatePolyline.
                var polylineOverlay = PolylineOverlay.CreatePolyline(aListOfPointLists, width, height,
                    _data.ResultRasterStore.UTMZone, _data.ResultRasterStore.UTMNS, "Accumulated Flow Paths");

                if (polylineOverlay != null)
                {
                    // Marked active before it is inserted at the top of the overlay list.
                    polylineOverlay.IsActive = true;
                    // Put it on the UI thread for the background thread
                    DispatcherHelper.RunOnUI(() =>
                    {
                        _data.ProjVars.OverlayLayers.Insert(0, polylineOverlay);
                    });
                }
            }
        }

        public void OnClosing()
        {
            // Set before cancelling so the awaiting createAccumulatedFlow sees it and discards any
            // result.
            _isClosing = true;
            _data.BusyStatus.Cancel();
            Layer.BusyStatus.ShowBusyIndicator = false;
        }
    }
}
