/*
 * Runs a depression-breaching pass over the chosen elevation surface on a background worker and
 * shows the result as a temporary raster layer on the map. Calculate discards the previous result
 * and calls Update, which hands the layer data to breachDepressions. That method takes a cached or
 * freshly converted raster for the surface. It then repeatedly finds depressions and, for each
 * one, carves a path from its lowest cells through its outlet down to lower ground. The repeating
 * ends when detection reports a warning. On completion the raster is stored on the layer data,
 * drawn with a colour range widened by the layer's altitude limits, and CanApply is re-enabled.
 * OnClosing cancels through the layer's BusyStatus and stops the map from being updated.
 */
using CommonLib;
using CommonLib.HelperCode;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Windows.Media.Imaging;
using MapLib;
using SurfaceLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace ControlDepressionsBreach
{
    public class DepressionsBreachEditor : OverlayEditor
    {
        /// <summary>
        /// Name of the map raster layer that holds the preview. Calculate, Clear and a surface
        /// change delete the layer by this name, and the completion handler adds it again.
        /// </summary>
        public const string BREACHED_LAYER_NAME = "Depressions Breach Layer (Temporary)";
        /// <summary>
        /// Written by Update and OnClosing and read by the completion handler to skip drawing once
        /// the window is closing.
        /// </summary>
        private volatile bool _isClosing = false;
        /// <summary>
        /// Set just before a run starts and cleared by the completion handler. Calculate refuses to
        /// start while it is non-null.
        /// </summary>
        private BackgroundWorker? _worker;
        /// <summary>
        /// Rasters cached per surface layer. Every later run for the same surface receives the same
        /// RasterStoreFast object instead of converting the grid again.
        /// </summary>
        private readonly Dictionary<ElevationLayerVariables, RasterStoreFast> _rasterStores = new();

        public DepressionsBreachEditor(Mapper.MapControl mapper, DepressionsBreachData layer)
            : base(mapper, layer)
        {
        }

        public override void Update()
        {
            // A new update resets any earlier closing state so this run's result is drawn.
            _isClosing = false;
            var data = Layer as DepressionsBreachData;

            // Without a surface nothing runs, and CanApply and the map are left as they are.
            if (data.SurfaceLayer == null)
            {
                return;
            }

            breachDepressions(data);
        }

        private void breachDepressions(DepressionsBreachData data)
        {
            // Stays false until the completion handler runs, whether the work succeeded, was
            // cancelled or failed.
            data.CanApply = false;

            if (!_rasterStores.TryGetValue(data.SurfaceLayer, out RasterStoreFast? result))
            {
                result = data.SurfaceLayer.GridLayer.ToRasterStore("Serialized Grid");
                _rasterStores.Add(data.SurfaceLayer, result);
            }

            //Note: Depression filling only works for double surfaces so I don't think we'll have to worry about converting the surface to double if the cell value type is int or byte.
            double nullValue = result.NullValue;
            // Set only by the worker at the very end of a successful run. While it stays null, for
            // example after cancellation or an exception, the completion handler draws nothing.
            BitmapSource? resultBitmap = null;

            var worker = new BackgroundWorker() { WorkerSupportsCancellation = true, WorkerReportsProgress = true };

            // The two arrays are read in pairs to give the eight neighbours of a cell. Index n
            // offsets X by xOffset[n] and Y by yOffset[n], covering every combination of -1, 0 and
            // 1 except (0, 0).
            int[] xOffset = new int[] { -1, -1, -1, 0, 0, 1, 1, 1 };
            int[] yOffset = new int[] { -1, 0, 1, -1, 1, -1, 0, 1 };

            worker.DoWork += (s, args) =>
            {
                try
                {
                    // Called once before the loop, on the same raster that the loop then reshapes.
                    DepressionFiller.RoughenFlats(result);

                    bool valid = true;

                    // Each pass detects depressions on the current grid, breaches all of them and
                    // starts again. The loop ends only when detection returns a warning, on
                    // cancellation, or on an exception.
                    while (valid)
                    {
                        // A cancel seen here returns without a bitmap, so nothing is drawn. The
                        // work checks BusyStatus for cancellation, never the worker's
                        // CancellationPending flag.
                        if (data.BusyStatus.IsCancelled)
                        {
                            return;
                        }

                        // A percentage of 0 makes ReportProgress show an indeterminate indicator
                        // with this text.
                        worker.ReportProgress(0, "Finding depressions...");

                        //Find depressions
                        RasterStoreFast depressionsLayer = DepressionFiller.FillDepressions(result, reportProgress, data.BusyStatus.CancellationToken);

                        // Checked between filling and clumping, so a cancel requested during
                        // filling ends the work before clumping starts.
                        data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();
                        (string errorWarning, var depressionsClumpList) = DepressionFiller.GetDepressionsClumps(result, depressionsLayer, reportProgress);

                        // Only this exact warning text triggers one attempt to remove flat runs.
                        // If that attempt returns true, detection runs once more and its warning
                        // replaces the first one; otherwise the original warning stands.
                        if (errorWarning == "No depressions were found!")
                        {
                            worker.ReportProgress(0, "Eliminating flats...");

                            if (DepressionFiller.EliminateFlatRunClumps(result))
                            {
                                worker.ReportProgress(0, "Finding depressions...");

                                //Find depressions
                                depressionsLayer = DepressionFiller.FillDepressions(result, reportProgress, data.BusyStatus.CancellationToken);

                                data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();
                                (errorWarning, depressionsClumpList) = DepressionFiller.GetDepressionsClumps(result, depressionsLayer, reportProgress);
                            }
                        }

                        // Any remaining warning, including finding no depressions even after flat
                        // removal, ends the loop and moves on to building the output.
                        if (!string.IsNullOrEmpty(errorWarning))
                        {
                            valid = false;
                        }
                        else
                        {
                            string newOutput = "Breaching " + depressionsClumpList.ClumpMembers.Count.ToString() + " depressions...";
                            worker.ReportProgress(0, newOutput);

                            // The surface grid is indexed [X, Y], with X bounded by the clump
                            // list's ColumnCount and Y by its RowCount. The path carving below
                            // writes its changes into it.
                            var surface = result.Grid;

                            if (string.IsNullOrEmpty(errorWarning))
                            {
                                // Each entry pairs a clump index (Key, into ClumpMembers) with the
                                // outlet location (Value), which is converted to a grid cell
                                // below.
                                foreach (var depression in DepressionFiller.GetDepressionOutlets(result, depressionsLayer, depressionsClumpList))
                                {
                                    data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();

                                    var depressionNodes = depressionsClumpList.ClumpMembers[depression.Key];
                                    var outlet = GridHelpers.GetGridLocation_Obsolete(result.Envelope, surface, depression.Value);
                                    // Collected from the outlet inward and reversed later, so the
                                    // final path starts at the depression bottom.
                                    var inversePath = new List<Point<int>>() { outlet };

                                    double altitude = surface[outlet.X, outlet.Y];
                                    // Ends up as the lowest altitude reached inside the
                                    // depression. The outward walk uses it as the level it must
                                    // get below.
                                    double deltaAltitude = altitude;
                                    bool moveOutlet = true;
                                    // Walks inward from the outlet. At each step it moves to the
                                    // lowest in-bounds neighbour that belongs to this depression
                                    // and is no higher than the current cell. With the outlet at
                                    // 10 and members at 9.5 and 9.8 it steps to 9.5, then on to
                                    // any lower member, and stops when no neighbour qualifies.
                                    while (moveOutlet)
                                    {
                                        data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();

                                        var nextOutlet = outlet;
                                        double nextAltitude = altitude;
                                        moveOutlet = false;

                                        for (int n = 0; n < 8; n++)
                                        {
                                            if (outlet.X + xOffset[n] >= 0 && outlet.Y + yOffset[n] >= 0 && outlet.X + xOffset[n] < depressionsClumpList.ColumnCount && outlet.Y + yOffset[n] < depressionsClumpList.RowCount)
                                            {
                                                var pt = new Point<int>(outlet.X + xOffset[n], outlet.Y + yOffset[n]);
                                                uint rowMajorIndex = BitArray2D.GetRowMajorOrderIndex(depressionsClumpList.ColumnCount, depressionsClumpList.RowCount, pt.X, pt.Y);

                                                // Comparing with nextAltitude rather than the
                                                // current altitude keeps the lowest candidate. On a
                                                // tie, the neighbour found later in offset order
                                                // wins.
                                                if (surface[pt.X, pt.Y] <= nextAltitude && depressionNodes.Contains((int)rowMajorIndex))
                                                {
                                                    nextOutlet = pt;
                                                    nextAltitude = surface[nextOutlet.X, nextOutlet.Y];
                                                    moveOutlet = true;
                                                }
                                            }
                                        }

                                        if (moveOutlet)
                                        {
                                            // Lowering an equal-height step by 0.001 makes it
                                            // strictly lower, so the walk cannot step back to the
                                            // cell it came from and bounce between equal cells
                                            // forever.
                                            if (nextAltitude == altitude)
                                            {
                                                surface[nextOutlet.X, nextOutlet.Y] -= 0.001;
                                            }

                                            inversePath.Add(nextOutlet);
                                            outlet = nextOutlet;
                                            altitude = surface[nextOutlet.X, nextOutlet.Y];
                                            deltaAltitude = altitude;
                                        }
                                        else
                                        {
                                            // If the outlet itself has no member neighbour that is
                                            // lower or equal, its lowest member neighbour is set
                                            // to the outlet's altitude and added as the second
                                            // path point. moveOutlet stays false, so the walk then
                                            // ends.
                                            if (inversePath.Count == 1)
                                            {
                                                double minAltitude = double.MaxValue;
                                                var minOffsetPt = new Point<int>();

                                                for (int n = 0; n < 8; n++)
                                                {
                                                    if (outlet.X + xOffset[n] >= 0 && outlet.Y + yOffset[n] >= 0 && outlet.X + xOffset[n] < depressionsClumpList.ColumnCount && outlet.Y + yOffset[n] < depressionsClumpList.RowCount)
                                                    {
                                                        var pt = new Point<int>(outlet.X + xOffset[n], outlet.Y + yOffset[n]);
                                                        uint rowMajorIndex = BitArray2D.GetRowMajorOrderIndex(depressionsClumpList.ColumnCount, depressionsClumpList.RowCount, pt.X, pt.Y);

                                                        if (depressionNodes.Contains((int)rowMajorIndex))
                                                        {
                                                            if (surface[pt.X, pt.Y] < minAltitude)
                                                            {
                                                                minAltitude = surface[pt.X, pt.Y];
                                                                minOffsetPt = pt;
                                                            }
                                                        }
                                                    }
                                                }

                                                //assign the outlet's altitide to its lowest adjacent point.
                                                surface[minOffsetPt.X, minOffsetPt.Y] = deltaAltitude;
                                                inversePath.Add(minOffsetPt);
                                            }
                                        }
                                    }

                                    if (inversePath.Count != 0)
                                    {
                                        //Step down inversePath to get rid of peaks.
                                        outlet = GridHelpers.GetGridLocation_Obsolete(result.Envelope, surface, depression.Value);
                                        // The outward walk restarts at the outlet and collects
                                        // cells going downhill away from the depression.
                                        var descendingPath = new List<Point<int>>() { outlet };
                                        altitude = surface[outlet.X, outlet.Y];
                                        moveOutlet = true;
                                        bool outOfGrid = false;

                                        // Each step moves to the lowest unvisited neighbour that
                                        // lies outside the depression and is strictly lower than
                                        // the current cell. The walk stops at the grid edge, next
                                        // to a null cell, when no neighbour is lower, or once it
                                        // drops below deltaAltitude.
                                        while (moveOutlet)
                                        {
                                            data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();

                                            var nextOutlet = outlet;
                                            double nextAltitude = surface[nextOutlet.X, nextOutlet.Y];
                                            moveOutlet = false;

                                            for (int n = 0; n < 8; n++)
                                            {
                                                // A neighbour outside the grid ends the walk. The
                                                // current cell is first lowered to deltaAltitude if
                                                // it is higher, and the remaining neighbours are not
                                                // examined.
                                                if (outlet.X + xOffset[n] < 0 || outlet.Y + yOffset[n] < 0 || outlet.X + xOffset[n] >= depressionsClumpList.ColumnCount || outlet.Y + yOffset[n] >= depressionsClumpList.RowCount)
                                                {
                                                    if (altitude > deltaAltitude)
                                                    {
                                                        surface[outlet.X, outlet.Y] = deltaAltitude;
                                                    }

                                                    moveOutlet = false;
                                                    outOfGrid = true;
                                                    break;
                                                }
                                                else
                                                {
                                                    var pt = new Point<int>(outlet.X + xOffset[n], outlet.Y + yOffset[n]);

                                                    if (!descendingPath.Contains(pt))
                                                    {
                                                        // A null neighbour is handled exactly like the grid
                                                        // edge.
                                                        if (surface[pt.X, pt.Y] == nullValue)
                                                        {
                                                            if (altitude > deltaAltitude)
                                                            {
                                                                surface[outlet.X, outlet.Y] = deltaAltitude;
                                                            }

                                                            moveOutlet = false;
                                                            outOfGrid = true;
                                                            break;
                                                        }

                                                        uint rowMajorIndex = BitArray2D.GetRowMajorOrderIndex(depressionsClumpList.ColumnCount, depressionsClumpList.RowCount, pt.X, pt.Y);

                                                        // Cells of the same depression are skipped, so the
                                                        // outward path cannot turn back into it.
                                                        if (!depressionNodes.Contains((int)rowMajorIndex) && surface[pt.X, pt.Y] < nextAltitude)
                                                        {
                                                            nextOutlet = pt;
                                                            nextAltitude = surface[nextOutlet.X, nextOutlet.Y];
                                                            moveOutlet = true;
                                                        }
                                                    }
                                                }
                                            }

                                            if (outOfGrid)
                                            {
                                                break;
                                            }

                                            if (moveOutlet)
                                            {
                                                if (nextAltitude == altitude)
                                                {
                                                    surface[nextOutlet.X, nextOutlet.Y] -= 0.001;
                                                }

                                                descendingPath.Add(nextOutlet);
                                                outlet = nextOutlet;
                                                altitude = surface[nextOutlet.X, nextOutlet.Y];

                                                // The walk stops at the first cell lower than
                                                // deltaAltitude; with the bottom at 9.2, a step to
                                                // 9.1 ends it.
                                                if (altitude < deltaAltitude)
                                                {
                                                    break;
                                                }
                                            }
                                        }

                                        // After reversing, inversePath runs from the bottom to the
                                        // outlet. Appending the outward cells without the repeated
                                        // outlet gives one path from the depression bottom to its
                                        // lower end.
                                        inversePath.Reverse();

                                        if (descendingPath.Count > 1)
                                        {
                                            inversePath.AddRange(descendingPath.Skip(1).ToList());
                                        }

                                        //Make sure the end path value is 0.01 less than the start path value. ie set the last value to max - 0.01
                                        double maxPointValue = surface[inversePath[0].X, inversePath[0].Y];
                                        // maxPointValue is taken from the path's first cell, the
                                        // bottom, and minPointValue from its last cell. If the end
                                        // is not lower than the start, the end target is set 0.01
                                        // below the start.
                                        double minPointValue = surface[inversePath[inversePath.Count - 1].X, inversePath[inversePath.Count - 1].Y];
                                        minPointValue = minPointValue >= maxPointValue ? maxPointValue - 0.01 : minPointValue;
                                        // Every cell after the first is rewritten on an evenly
                                        // falling profile. A start of 9.2, an end of 8.8 and 5
                                        // points give a step of 0.1 and values 9.1, 9.0, 8.9 and
                                        // 8.8. An end of 9.3 instead becomes a target of 9.19, a
                                        // step of 0.0025.
                                        double deltaReduceValue = (maxPointValue - minPointValue) / (inversePath.Count - 1);
                                        double reduceValue = maxPointValue;

                                        foreach (var pt in inversePath.Skip(1))
                                        {
                                            reduceValue -= deltaReduceValue;
                                            surface[pt.X, pt.Y] = reduceValue;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();
                    // Stored before the bitmap is built, so the layer keeps the breached raster
                    // even if building the bitmap fails.
                    data.ResultRasterStore = result;

                    // The colour range starts from the layer's limits, treating MaxValue and
                    // MinValue as unset, and is widened to cover the result. Limits of 100 to 150
                    // and a result spanning 95 to 140 give 95 to 150.
                    double altitudeMin = data.AltitudeMin;
                    if (altitudeMin == double.MaxValue)
                    {
                        altitudeMin = result.ZStatistics.Minimum;
                    }

                    if (altitudeMin > result.ZStatistics.Minimum)
                    {
                        altitudeMin = result.ZStatistics.Minimum;
                    }

                    double altitudeMax = data.AltitudeMax;
                    if (altitudeMax == double.MinValue)
                    {
                        altitudeMax = result.ZStatistics.Maximum;
                    }

                    if (altitudeMax < result.ZStatistics.Maximum)
                    {
                        altitudeMax = result.ZStatistics.Maximum;
                    }

                    data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();

                    resultBitmap = RasterBitmapHelpers.CreateBitmapUsingContinuousColors(result, new DataStatistics() { Minimum = altitudeMin, Maximum = altitudeMax });
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Any other failure is reported to telemetry and leaves resultBitmap null, so
                    // the completion handler only re-enables CanApply.
                    Telemetry.TrackException(ex);
                }
            };

            worker.RunWorkerCompleted += (s, args) =>
            {
                // Runs however the work ended. Clearing _worker lets Calculate start another run.
                data.BusyStatus.ShowBusyIndicator = false;
                _worker = null;

                // After OnClosing, the preview is not added and CanApply stays false.
                if (_isClosing)
                {
                    return;
                }

                if (resultBitmap != null)
                {
                    MapControl.AddRasterData(BREACHED_LAYER_NAME, result.Envelope, resultBitmap);
                    // TemporaryOpacity is a percentage, so 60 becomes 0.6.
                    MapControl.SetLayerOpacity(BREACHED_LAYER_NAME, data.TemporaryOpacity / 100);
                }

                data.CanApply = true;
            };

            // Passed to DepressionFiller so that its progress reports go through the worker and
            // arrive at ReportProgress as ProgressChanged events.
            void reportProgress(object sender, ProgressChangedEventArgs e)
            {
                worker.ReportProgress(e.ProgressPercentage, e.UserState);
            }

            void ReportProgress(object s, ProgressChangedEventArgs args)
            {
                // Only values strictly between 0 and 100 show a determinate bar. 0 and 100 switch
                // back to an indeterminate indicator.
                if (args.ProgressPercentage > 0 && args.ProgressPercentage < 100)
                {
                    data.BusyStatus.IsIndeterminate = false;
                    data.BusyStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
                }
                else
                {
                    data.BusyStatus.IsIndeterminate = true;
                }

                if (args.UserState != null)
                {
                    data.BusyStatus.BusyIndicatorText = args.UserState.ToString();
                }
            }

            worker.ProgressChanged += ReportProgress;

            // Assigned before the run starts, so Calculate refuses a second run from this point
            // on.
            _worker = worker;

            data.BusyStatus.Start("Processing...");

            worker.RunWorkerAsync();
        }

        public override void Clear()
        {
            // Removes only the preview layer; ResultRasterStore and the raster cache are kept.
            MapControl.DeleteRasterLayer(BREACHED_LAYER_NAME);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            var data = Layer as DepressionsBreachData;

            switch (args.PropertyName)
            {
                // A new surface discards the earlier result and its preview. The old surface's
                // cached raster stays in _rasterStores.
                case nameof(data.SurfaceLayer):
                    data.ResultRasterStore = null;
                    MapControl.DeleteRasterLayer(BREACHED_LAYER_NAME);
                    break;
                case nameof(data.TemporaryOpacity):
                    // Opacity changes are applied to the existing preview without recalculating.
                    MapControl.SetLayerOpacity(BREACHED_LAYER_NAME, data.TemporaryOpacity / 100);
                    break;
                default:
                    break;
            }
        }

        public override System.Windows.Window CreateControlWindow()
        {
            // Passes the layer and three of its property names to the base InitializeProperties.
            // The new window binds to the layer data and is owned by ParentWindow.
            InitializeProperties(Layer as DepressionsBreachData, nameof(DepressionsBreachData.OutputNewSurface), nameof(DepressionsBreachData.OutputBreachPaths), nameof(DepressionsBreachData.MinimumBreachPathLength));
            return new WindowDepressionsBreachControls() { DataContext = Layer, Owner = ParentWindow };
        }

        public void OnClosing()
        {
            // Set first, so a completion handler that runs after this point leaves the map alone.
            _isClosing = true;

            if (_worker != null)
            {
                _worker.CancelAsync();
            }

            // Cancelling BusyStatus is what stops the work, since the DoWork loop checks its flag
            // and the DepressionFiller calls receive its token. CancelAsync only sets the worker's
            // pending flag, which the work never reads.
            Layer.BusyStatus.Cancel();
            Layer.BusyStatus.ShowBusyIndicator = false;
        }

        public void Calculate()
        {
            //Don't allow a new process to run while the process is still running.
            if (_worker != null)
            {
                return;
            }

            (Layer as DepressionsBreachData).ResultRasterStore = null;
            // The old preview is removed before Update. If no surface is chosen, Update returns
            // early and the map is left without a preview.
            MapControl.DeleteRasterLayer(BREACHED_LAYER_NAME);
            Update();
        }
    }
}
