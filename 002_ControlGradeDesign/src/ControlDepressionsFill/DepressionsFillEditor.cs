using ControlLayerManagement;
using static ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using Mapper;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;

namespace ControlDepressionsFill
{
    /// <summary>
    /// The editor for the depressions fill overlay.
    /// </summary>
    public class DepressionsFillEditor : OverlayEditor
    {
        #region Properties and Data

        public const string DEPRESSIONSFILL_LAYER_NAME = "Filled Depressions Layer (Temporary)";

        RasterStore _sourceRasterStore = null;

        public RasterStore ResultRasterStore { get { return ((DepressionsFillData)Layer).ResultRasterStore; } }

        #endregion

        public DepressionsFillEditor(Mapper.MapControl mapper, DepressionsFillData layer) : base(mapper, layer) { }

        /// <summary>
        /// Perform analysis.
        /// </summary>
        public override void Update()
        {
            // Clears the flag from any earlier close, so a new run can publish its result.
            _isClosing = false;

            var layer = Layer as DepressionsFillData;
            // Removes the old map layer and result before the new analysis runs.
            Clear();
            layer.ResultRasterStore = null;
            layer.ResultBitmap = null;

            // Get or create the result surface in a raster store.
            if (_sourceRasterStore == null)
            {
                var surfaces = layer.GetActiveRealSurfaces();
                // Several active surfaces are merged into one grid, and a single surface is used
                // as it is.
                if (surfaces.Count > 1)
                {
                    var combinedLayer = ElevationLayerVariables.CombineSurfaces(surfaces);
                    _sourceRasterStore = SerializableGridLayerHelpers.ToRasterStore(combinedLayer.GridLayer, "Serialized Grid");
                }
                else if (surfaces.Count == 1)
                {
                    _sourceRasterStore = SerializableGridLayerHelpers.ToRasterStore(surfaces[0].GridLayer, "Serialized Grid");
                }
            }

            // Without an active real surface there is nothing to fill, and the result stays null.
            if (_sourceRasterStore == null) { return; }

            fillDepressions(_sourceRasterStore);
        }

        public void Update(bool surfacesChanged)
        {
            // A change in surfaces drops the cached source, so it is rebuilt from the active
            // layers.
            if (surfacesChanged) { _sourceRasterStore = null; }
            Update();
        }

        /// <summary>
        /// Clear all things related to this control.
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteRasterLayer(DEPRESSIONSFILL_LAYER_NAME);
        }

        /// <summary>
        /// XAML properties bound to controls in this window.
        /// </summary>
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var layer = Layer as DepressionsFillData;

            base.OnLayerPropertyChanged(sender, args);

            if (args.PropertyName == "Opacity") // XAML property.
            {
                // Opacity runs from 0 to 100 on the slider and the map takes a value from 0 to 1,
                // so 40 becomes 0.4.
                MapControl.SetLayerOpacity(DEPRESSIONSFILL_LAYER_NAME, layer.Opacity / 100.0);
            }

        }

        public override System.Windows.Window CreateControlWindow()
        {
            return new WindowDepressionsFill() { DataContext = Layer, Owner = ParentWindow };
        }

        /// <summary>
        /// Adds a point to the queue for its elevation key and creates that queue on first use, so
        /// equal heights keep their insertion order.
        /// </summary>
        void sdInsert(SortedDictionary<double, Queue<CommonLib.HelperCode.Point<int>>> sd, double key, CommonLib.HelperCode.Point<int> point)
        {
            if (!sd.ContainsKey(key)) { sd.Add(key, new Queue<CommonLib.HelperCode.Point<int>>()); }
            sd[key].Enqueue(point);
        }

        volatile bool _isClosing;
        BackgroundWorker _worker;

        private void fillDepressions(MapLib.RasterStore rasterStoreSurface)
        {
            var layer = Layer as DepressionsFillData;

            double[,] gridSurface = rasterStoreSurface.GetGrid();
            int columnCount = rasterStoreSurface.ColumnCount;
            int rowCount = rasterStoreSurface.RowCount;
            double nullValue = rasterStoreSurface.NullValue;
            double cellWidth = rasterStoreSurface.CellWidth; 

            // Every cell starts as null, and only cells reached by the flood get a level, so
            // unreachable cells stay null.
            double[,] grid = MapLib.GridHelpers.InitializeGridWithValue(columnCount, rowCount, nullValue);
            
            BackgroundWorker worker = new BackgroundWorker() { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
            
            worker.DoWork += (s, args) =>
            {
                int progress = 0;
                // Indexed by j * columnCount + i. For example, with 10 columns the cell (3, 2)
                // maps to index 23.
                var visited = new System.Collections.BitArray(columnCount * rowCount);
                
                // From (lowest level -> NaN edge cells neighbors) to (highest level -> NaN edge cells neighbors). 
                var pq = new SortedDictionary<double, Queue<CommonLib.HelperCode.Point<int>>>();

                // Insert all entries on the boundary of the dataset (save NaNs).
                for (int i = 0; i < columnCount; i++)
                {
                    for (int j = 0; j < rowCount; j++)
                    {
                        // Exclude NaN values on the grid edges.
                        if (i == 0 || j == 0 || i == columnCount - 1 || j == rowCount - 1)
                        {
                            // Cells on the outer edge that hold data are seeds, because water can
                            // drain out of the dataset there.
                            if (gridSurface[i, j] != nullValue)
                            {
                                // Use the SortedDictionary (which has log n inserted time).
                                sdInsert(pq, gridSurface[i, j], new CommonLib.HelperCode.Point<int>(i, j));

                                // Mark cell as visited by storing cell index as a 1-D coordinate.
                                visited[j * columnCount + i] = true;
                                // Skips the null-neighbour test, since an edge seed is already
                                // queued and visited.
                                continue;
                            }
                        }

                        // Null cells are marked visited, so the flood never enters or crosses
                        // them.
                        if (gridSurface[i, j] == nullValue)
                        {
                            // Mark cell as visited by storing cell index as a 1-D coordinate.
                            visited[j * columnCount + i] = true;
                        }
                        else
                        {
                            // Interior cells beside a null cell are seeds too, so holes in the
                            // data act as outlets like the outer edge.
                            if (MapLib.GridHelpers.GridTouchesANullValueCell(gridSurface, columnCount, rowCount, i, j, nullValue))
                            {
                                // Use the SortedDictionary (which has log n inserted time).
                                // Although we had a separate Queue for elements from the dataset
                                // edges, we expect that this system works really well, because
                                // we start the outflow procedure on the boundary of the dataset
                                sdInsert(pq, gridSurface[i, j], new CommonLib.HelperCode.Point<int>(i, j));

                                // Mark cell as visited by storing cell index as a 1-D coordinate.
                                visited[j * columnCount + i] = true;
                            }
                        }
                    }

                    // Reports only when the whole-number percentage goes up, to limit progress
                    // events.
                    if (100 * i / columnCount > progress) { progress = 100 * i / columnCount; worker.ReportProgress(progress, "Finding boundary..."); }
                }

                progress = 0;

                // Start outflow procedure.
                int invocation = 0;
                // Starts as the number of distinct seed heights and grows with each cell that is
                // queued, so the progress denominator moves during the flood.
                int nodeCount = pq.Count;

                while (pq.Count > 0)
                {
                    // The lowest pending level is always processed first, and that order makes
                    // each filled cell take the lowest spill height that reaches it.
                    double topKey = pq.Keys.First();
                    var topQueue = pq[topKey];
                    // The key is removed before its queue is drained, so a neighbour at this same
                    // height goes into topQueue and does not re-create this key.
                    pq.Remove(topKey);

                    while (topQueue.Count > 0)
                    {
                        var topPoint = topQueue.Dequeue();
                        // The cell takes the current water level. A cell in a depression gets the
                        // higher rim level, and other cells keep their own height.
                        grid[topPoint.X, topPoint.Y] = topKey;
                        for (int i = -1; i <= 1; i++)
                        {
                            if (topPoint.X + i < 0 || topPoint.X + i >= columnCount) { continue; }
                            for (int j = -1; j <= 1; j++)
                            {
                                if ((topPoint.Y + j) < 0 || (topPoint.Y + j) >= rowCount) { continue; }
                                // The 8 surrounding cells are checked, diagonals included, and the
                                // cell itself is skipped.
                                if (i == 0 && j == 0) { continue; }
                                if (!visited[((topPoint.Y + j) * columnCount + (topPoint.X + i))])
                                {
                                    // i.e. this neighbor not visited, so process it.
                                    if (gridSurface[topPoint.X + i, topPoint.Y + j] != nullValue)
                                    {
                                        // A neighbour at or below the water level is flooded at
                                        // this same level, which raises the pit to the spill
                                        // height.
                                        if (gridSurface[topPoint.X + i, topPoint.Y + j] <= topKey)
                                        {
                                            // Outflow the ceil of the lake (cannot outflow over a level lower than its ceil).
                                            topQueue.Enqueue(new CommonLib.HelperCode.Point<int>(topPoint.X + i, topPoint.Y + j));
                                        }
                                        else
                                        {
                                            // Add this point for later (higher) flooding level.
                                            sdInsert(pq, gridSurface[topPoint.X + i, topPoint.Y + j], new CommonLib.HelperCode.Point<int>(topPoint.X + i, topPoint.Y + j));
                                        }
                                        nodeCount++;
                                    }
                                    // Marking happens at queue time, so no cell is queued twice,
                                    // even one reached from several neighbours.
                                    visited[((topPoint.Y + j) * columnCount + (topPoint.X + i))] = true;
                                }
                            }
                        }
                    }

                    // Progress counts outer loop passes, one per level, against a growing
                    // nodeCount, so it is only a rough figure.
                    if (100 * invocation / nodeCount > progress) { progress = 100 * invocation / nodeCount; worker.ReportProgress(progress, "Flooding depressions..."); }
                    invocation++;
                }

                progress = 0;

                args.Result = grid;
            };

            worker.RunWorkerCompleted += (s, args) =>
            {
                // Cleared first, so a later OnClosing does not cancel a worker that has finished.
                _worker = null;

                // After a close no result is stored and nothing is drawn on the map.
                if (_isClosing) { return; } // Nothing else to do.

                // Create a RasterStore
                var resultRasterStore = new RasterStore(RasterDataTypes.Float32, "Filled Depressions")
                {
                    UTMNS = rasterStoreSurface.UTMNS, 
                    UTMZone = rasterStoreSurface.UTMZone, 
                    ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable(), 
                    Envelope = rasterStoreSurface.Envelope,
                    NullValue = nullValue
                };
                // This keeps the source envelope, so the filled grid lines up cell for cell with
                // the surface that was analysed.
                resultRasterStore.SetGrid((double[,])args.Result);

                layer.ResultRasterStore = resultRasterStore;
                layer.ResultBitmap = RasterBitmapHelpers.CreateBitmapUsingContinuousColors(resultRasterStore, true);

                // Show result on the map.
                MapControl.AddRasterData(DEPRESSIONSFILL_LAYER_NAME, layer.ResultRasterStore.Envelope, layer.ResultBitmap);
                // The saved opacity is applied again, since the new layer would not otherwise pick
                // up the slider value.
                MapControl.SetLayerOpacity(DEPRESSIONSFILL_LAYER_NAME, layer.Opacity / 100.0);
            };

            worker.ProgressChanged += (s, args) =>
            {
            };

            _worker = worker;
            // The flood runs off the UI thread, and its result is applied in RunWorkerCompleted.
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Signals the editor that the user is hitting close.
        /// </summary>
        public void OnClosing()
        {
            // This sets the flag that the completion handler reads.
            _isClosing = true;
            if (_worker != null) { _worker.CancelAsync(); }
            Layer.BusyStatus.ShowBusyIndicator = false;
        }
    }
}
