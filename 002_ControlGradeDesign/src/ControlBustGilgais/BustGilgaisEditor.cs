/*
 * Removes small surface depressions (gilgais) from an elevation surface and previews the result as
 * a temporary raster layer on the map. Update runs BustGilgaisIterative on a worker thread. Each
 * pass of that loop fits a slope-rate-limited plane to the current surface. BustGilgaisOnce then
 * finds drains on the plane, cuts them in with CreateDrainsSurface, and blends the drained surface
 * with a depression-filled surface until a target cut/fill ratio is reached. Progress callbacks,
 * the busy status and the result text are shared through the BustGilgaisData layer, and the
 * preview is drawn on the UI thread.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using MapLib.Design_Tools;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using CommonLib;
using SurfaceLib.Models;
using ControlOverlays.SurfaceDesign;

namespace ControlBustGilgais
{
    public class BustGilgaisEditor : OverlayEditor
    {
        /// <summary>
        /// The preview layer is added under this name and deleted under it in Update, Clear,
        /// Calculate and on a surface change.
        /// </summary>
        public const string BUSTED_LAYER_NAME = "Busted Layer (Temporary)";
        /// <summary>
        /// Timing output is produced only when this holds a stopwatch; every use of it first checks
        /// it for null.
        /// </summary>
        private readonly static Stopwatch _stopwatch;

        /// <summary>
        /// The layer is passed to the base editor as its LayerVariables and later read back through
        /// Layer as BustGilgaisData.
        /// </summary>
        public BustGilgaisEditor(Mapper.MapControl mapper, BustGilgaisData layer) : base(mapper, (LayerVariables)layer)
        {
        }

        /// <summary>
        /// Calc gilgais and output result data
        /// </summary>
        public override async void Update()
        {
            // Update does nothing when no surface is chosen. Otherwise it clears the old preview
            // and runs the iterative busting off the UI thread, cancelled through the busy status
            // token; a cancellation leaves ResultRasterStore unchanged.
            var data = Layer as BustGilgaisData;
            if (data.SurfaceLayer == null)
            {
                return;
            }

            // Disposing the busy status at the end of the block, including after a cancellation,
            // ends the busy indicator started here.
            using (var busyStatus = data.BusyStatus.Start("Commencing..."))
            {
                try
                {
                    ((OverlayEditor)data.Editor).MapControl.DeleteRasterLayer(BUSTED_LAYER_NAME);
                    // Reset before the run; BustGilgaisOnce sets it to true again once a preview
                    // bitmap has been added to the map.
                    data.ResultsIn = false;
                    // Task.Run keeps the long fit and drain work off the UI thread; no control
                    // window is passed here.
                    data.ResultRasterStore = await System.Threading.Tasks.Task.Run(() => BustGilgaisIterative(data, controlWindow: null, cancellationToken: data.BusyStatus.CancellationToken));
                }
                catch (OperationCanceledException)
                {
                }
                catch (AggregateException aex) when (aex.InnerException is OperationCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// Repeats plane fit followed by drain busting, measuring cut and fill against the user's
        /// original surface after each pass, and returns the last drained surface. The three
        /// progress callbacks share progressFloor and progressStep, so each pass draws from its own
        /// slice of the progress bar.
        /// </summary>
        public static RasterStoreFast BustGilgaisIterative(BustGilgaisData data, Window controlWindow = null, CancellationToken cancellationToken = default)
        {
                // Records feature usage before the tracked run starts.
                Telemetry.Obsolete_TrackFeature("Gilgais", "Previewed", "Design", "Window");
            // The tracker is disposed when the method returns or throws, and every busting
            // parameter is attached to it.
            using var t = Telemetry.TrackFunction("Bust Gilgais", cancellationToken, ("CutFillRatio", data.CutFillRatio), ("MinimumGilgaiWidthMeters", data.MinimumGilgaiWidthMeters), ("MinimumGilgaiAreaSqMeters", data.MinimumGilgaiAreaSqMeters), ("MinimumGilgaiVolumeCuMeters", data.MinimumGilgaiVolumeCuMeters), ("SymmetricCrossSection", data.SymmetricCrossSection), ("BottomWidth", data.BottomWidth), ("BottomWidthLeft", data.BottomWidthLeft), ("BottomWidthRight", data.BottomWidthRight), ("BottomGrade", data.BottomGrade), ("BottomGradeLeft", data.BottomGradeLeft), ("BottomGradeRight", data.BottomGradeRight), ("BatterGrade", data.BatterGrade), ("BatterGradeLeft", data.BatterGradeLeft), ("BatterGradeRight", data.BatterGradeRight), ("MinDrainSlopePercent", data.MinDrainSlopePercent), ("SlopeRateUpperChangePerCent", data.SlopeRateUpperChangePerCent), ("SlopeRateUpperDistanceMeters", data.SlopeRateUpperDistanceMeters), ("SlopeRateUpperDeflection", data.SlopeRateUpperDeflection));
            #region initial setup
            // The user's surface stays as the fixed baseline that all cut and fill totals are
            // measured against.
            var initialElevation = data.SurfaceLayer.GridLayer.ToRasterStore("Serialized Grid").ToFastRaster();
            // Each pass works on this copy, so the plane fit and the drains never change the
            // baseline grid.
            RasterStoreFast elevation = initialElevation.Clone();
            // A drain bottom is at least one cell wide, e.g. with 2 m cells a requested width of 1
            // m becomes 2 m. The value is written back to data and is read later when drains are
            // profiled.
            data.BottomWidth = Math.Max(data.BottomWidth, elevation.CellWidth);
            #endregion initial setup

            #region global parameters
            double lastCutVolume;
            double cutFillRatio = 1.0;
            // Placeholder starting values; the first pass overwrites them with real totals.
            double cutVolume = double.MinValue;
            double fillVolume = double.MaxValue;
            bool shouldContinueIterating;
            #endregion global parameters

            #region OmniFit setup
            // The plane fit uses the LP solver with the user's cut/fill ratio and slope-rate
            // limits. Every other cut, fill, slope and height limit is off.
            var surfaceDesignParameters = new SurfaceDesignParameters()
            {
                BustGilgais = false,
                CutFillRatio = data.CutFillRatio,
                LPSolveSelected = true,
                LimitFillTotal = false,
                LimitCutTotal = false,
                LimitFill = false,
                LimitCut = false,
                LimitDirSlopeLower = false,
                LimitDirSlopeUpper = false,
                LimitCrossSlopeLower = false,
                LimitCrossSlopeUpper = false,
                LimitHeightLower = false,
                LimitHeightUpper = false,
                LimitSlopeRate = true,
                SlopeDirection = 0.0,
                SlopeRateUpperChangePerCent = data.SlopeRateUpperChangePerCent,
                SlopeRateUpperDistanceMeters = data.SlopeRateUpperDistanceMeters,
                DraftOmniFit = false
            };

            int iters = 0; //Count the number of times we iterate
            // Start of the current pass's slice of the progress bar; the callbacks add a fraction
            // of progressStep to it.
            int progressFloor = 0;
            int progressStep = 60; //60PPT max for the omnifit plane, later iterations get 20PPT each.
            string omnifitStage = "Optimizing";
            // Call counters for the logarithmic progress estimates. They are reset at the start of
            // each fit and each drain step.
            int omnifitIter = 0;
            int autoDrainIter = 0;
            // The plane fit reads its source surface from here and writes ResultLayer and
            // Unchanged back into it.
            var partInfo = new PlaneFitPartInfo { SourcePartLayer = new ElevationLayerVariables(elevation) };
            double importExportVolume = 0.0; //Can be used to balance export/import volumes
            #endregion OmniFit setup


            // Restarts timing so the first outputDebugTime measures only the plane fit.
            _stopwatch?.Restart();

            #region iterative swive adjustment and refinement

            // Passes continue while measurable cut remains and is still falling; see the continue
            // condition at the end of the loop.
            do
            {
                iters += 1;

                #region Balance swives
                surfaceDesignParameters.ImportExportVolume = importExportVolume;
                #endregion Balance swives

                #region Fit plane to current preview surface and swive adjust

                // Creates perfect plane fit about the current preview surface
                var succeeded = false;
                // Restarting the counter makes the fit's progress estimate begin again at zero on
                // every pass.
                omnifitIter = 0;
                bool isFirstTimeSucceeding = true;
                bool errored = false;

                // The first attempt always runs. A NoValidSolutionException on the first pass is
                // rethrown to the caller. On later passes it is swallowed and succeeded stays
                // false, which ends the outer loop just below.
                while (isFirstTimeSucceeding || errored)
                {
                    isFirstTimeSucceeding = false;
                    errored = false;

                    try
                    {
                        succeeded = PlaneOfBestFitEditor.CreateOmniFitDesign(initialElevation.RasterName + " busting", surfaceDesignParameters, partInfo, omniFitProgressChanged, data.BusyStatus.CancellationToken);
                        outputDebugTime("Omni-Fit");
                    }
                    catch (OptimisationHelpers.NoValidSolutionException)
                    {
                        if (iters > 1)
                        {
                            //We got close the first time around. The source data may be corrupt or may
                            //be complex enough that specifying a specific CF ratio and having the linear
                            //solver configured only optimize volume, will result in negative slopes.
                            //Providing a solution anyway has been accepted as a legitimate, non-bug goal.
                        }
                        else
                        {
                            //We never got close and actually never did find a solution!
                            //Throw the error in order to be reported
                            throw;
                        }
                    }
                }

                // The first pass always uses its fit. On a later pass, a failed or unchanged fit
                // ends the loop and keeps the elevation from the previous pass as the result.
                if (iters > 1 && (!succeeded || partInfo.Unchanged))
                {
                    //No change has been made: bail out!
                    break;
                }

                // Only the grid of the fitted layer is taken; the raster geometry of the working
                // copy is kept.
                var newGrid = partInfo.ResultLayer.GridLayer.Grid;
                // elevation is a copy, so initialElevation.Grid, which cut and fill are later
                // compared against, stays as the user's surface.
                elevation.Grid = newGrid;
                #endregion Fit plane to current preview surface and swive adjust

                #region auto-drain and apply to original elevation
                // Restarts the drain progress estimate for this pass.
                autoDrainIter = 0;

                // The plane-fitted surface is the drain source and the user's surface is the
                // volume baseline, so the returned totals and preview show the full change from
                // the user's data. This pass's result becomes the next pass's plane-fit input.
                elevation = BustGilgaisOnce(data, elevation, initialElevation, applyDrainsProgressChanged, autoDrainProgressChanged).ToFastRaster();
                #endregion auto-drain and apply to original elevation

                #region tally up new cut/fill totals
                // Kept so the continue test can check whether this pass still reduced cut by at
                // least one percent.
                lastCutVolume = cutVolume; //Last iter's cut volume

                (cutFillRatio, cutVolume, fillVolume) = GridHelpers.CompareAndGetCutFill(initialElevation.Grid, elevation.Grid, elevation.NullValue, 0, 0);
                #endregion tally up new cut/fill totals
                // reiterate while there is cut left and the last iteration significantly reduced it
                shouldContinueIterating = iters <= 3 && Math.Abs(cutVolume) > 1 && (iters <= 2 || Math.Abs(cutVolume) < 0.99 * Math.Abs(lastCutVolume));

                //Apply only so much progress bar range for the next iterate, if there is one
                progressFloor += progressStep;
                // Pass 1 uses progress 0–60, pass 2 uses 60–80 and pass 3 uses 80–100. Passes 1
                // and 2 always continue while |cut| > 1. From pass 3 on, a further pass runs only
                // if cut fell below 99% of the previous pass, e.g. 100 then 98 continues but 100
                // then 99.5 stops. A fourth pass is the most that can run.
                progressStep = 20;
            } while (shouldContinueIterating);
            #endregion iterative swive adjustment and refinement

            #region log stats
            // Cut comes back negative from the comparison, hence Math.Abs. Per-cell height totals
            // are turned into volumes with the cell area. This text replaces the one written by
            // the last BustGilgaisOnce call.
            data.CutFillRatioText = $"Result cut/fill ratio: {cutFillRatio:F3}\nCut volume: {Math.Abs(cutVolume) * initialElevation.CellArea:F1}m³\nFill volume: {fillVolume * initialElevation.CellArea:F1}m³";
            // Attaches the final result text to the telemetry record.
            t.AddParameter("Cut Fill Ratio Text (result)", data.CutFillRatioText);
            #endregion log stats

            // The local functions below capture iters, progressFloor, progressStep and the
            // counters, so they always report for the current pass.
            return elevation;

            #region Progress Updaters

            // e.g. "Phase 2/3: " on the second pass.
            string getProgressDescriptionPrefix() => $"Phase {iters}/{3}: ";

            // The drain-application stage fills the upper part of the pass slice: progressFloor +
            // (30 + p)% of progressStep, e.g. on pass 1 with p = 50 this gives 0 + 0.8 × 60 = 48.
            // Negative percentages leave the bar as it is.
            void applyDrainsProgressChanged(object sender, ProgressChangedEventArgs e)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (e.ProgressPercentage >= 0)
                    data.BusyStatus.BusyIndicatorProgressValue = (int)(progressFloor + 0.01 * (30 + e.ProgressPercentage) * progressStep);
                if (e.UserState != null)
                    data.BusyStatus.BusyIndicatorText = getProgressDescriptionPrefix() + e.UserState.ToString();
            }

            // The fit reports no usable percentage, so progress is estimated from the call count
            // as log base 200000 of (1 + calls) in percent. It wraps back to 0 once the count
            // reaches 199999. The bar moves only through the first tenth of the slice, e.g. 50% on
            // pass 1 gives 0 + 0.001 × 50 × 60 = 3.
            void omniFitProgressChanged(object sender, ProgressChangedEventArgs e)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var swivePct = (int)(100 * Math.Log(1 + omnifitIter, 200000)) % 100;
                data.BusyStatus.BusyIndicatorProgressValue = (int)(progressFloor + 0.001 * swivePct * progressStep);
                data.BusyStatus.BusyIndicatorText = getProgressDescriptionPrefix() + $"{omnifitStage} ({swivePct:0}%)";
                omnifitIter++;
            }

            // Uses the same logarithmic call-count estimate and ignores the event's own
            // percentage. It maps onto 10% to about 30% of the slice, e.g. 50% on pass 2 gives 60
            // + (0.1 + 0.1) × 20 = 64.
            void autoDrainProgressChanged(object sender, ProgressChangedEventArgs e)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var pctComplete = (int)(100 * Math.Log(1 + autoDrainIter, 200000)) % 100;
                var progressFloorNow = (int)(progressFloor + (0.1 + 0.002 * pctComplete) * progressStep);
                data.BusyStatus.BusyIndicatorProgressValue = progressFloorNow;
                data.BusyStatus.BusyIndicatorText = $"{getProgressDescriptionPrefix()}Draining ({pctComplete:0}%)";
                autoDrainIter++;
            }

            // Writes a tab-separated timing line with the stage name and pass number, then
            // restarts timing for the next stage.
            void outputDebugTime(string task)
            {
                if (_stopwatch != null)
                {
                    _stopwatch.Stop();
                    Console.WriteLine($"PERFORMANCE\t{task}\t{iters}\t{_stopwatch.Elapsed.TotalSeconds}");
                    _stopwatch.Restart();
                }
            }

            #endregion Progress Updaters
        }

        /// <summary>
        /// Returns a copy of the elevation with the drains cut in and reports the cut and fill
        /// volumes in cubic units. The sweep path delegates to SweepDesign. The pixel path lowers
        /// each affected cell to the lowest drain value among the drains whose masks cover it.
        /// </summary>
        public static RasterStoreFast CreateDrainsSurface(RasterStoreFast elevation, IEnumerable<DrainLine> drains, out double cutVolume, out double fillVolume, bool useSweep,
            ProgressChangedEventHandler progressUpdater = null, CancellationToken cancellationToken = default)
        {
            // The input raster is only read; all changes go to the clone.
            var outputRaster = elevation.Clone();
            // Each drain becomes a one-profile sweep line along its own points, so SweepDesign can
            // apply every drain in one call.
            if (useSweep)
            {
                var sweeps = new List<SweepLine>();
                foreach (var drain in drains)
                {
                    //Wrap the drain profile in the smallest sweep profile possible...
                    var sweepProfiles = new List<SweepProfile>();
                    sweepProfiles.Add(new SweepProfile(drain));
                    //Wrap the sweeps in a sweep line...
                    var swp = new SweepLine(sweepProfiles, false) { Points = drain.Points.Select(p => p.ToPoint3D()).ToList() };
                    sweeps.Add(swp);
                }
                (double cutVolumeTmp, double cutArea, double fillVolumeTmp, double fillArea) = SweepDesign.Apply(outputRaster, sweeps, cutBias: null, fillBias: null, progressUpdater, cancellationToken);
                // SweepDesign's areas are not used here.
                cutVolume = cutVolumeTmp;
                fillVolume = fillVolumeTmp;
            }
            else
            {
                //Outputs
                double totalCutVolume = 0d;
                double totalFillVolume = 0d;
                // Parallel row workers share the two totals, so every addition to them goes
                // through this lock.
                var volumeLock = new object();

                //Intermediate calculations
                var bitmasksNormalDrains = new ConcurrentBag<(DrainLine drain, BitArray2D pixels)>();
                // drainsOutlined is updated with Interlocked because several outline workers
                // increment it at once.
                int drainsOutlined; int numberOfDrains; int pctCompleted = 0;

                //Handle edge case
                if (!drains.Any())
                {
                    // With no drains the unchanged copy is returned at once, without a colour
                    // table and without the final 100% report.
                    cutVolume = 0d;
                    fillVolume = 0d;
                    return outputRaster;
                }

                // Outlining reports progress 0 to 5, and applying reports 5 to 100.
                progressUpdater?.Invoke(null, new ProgressChangedEventArgs(0, "Outlining drainage"));
                drainsOutlined = 0; numberOfDrains = drains.Count();
                Parallel.ForEach(drains, drain =>
                {
                    // Each drain's mask marks the cells it can affect, so the per-cell loop tests
                    // only a bit before the costly vector evaluation.
                    bitmasksNormalDrains.Add((drain, drain.getAffectedPixels(outputRaster, default)));
                    Interlocked.Increment(ref drainsOutlined);
                    var pctComplete = drainsOutlined * 100 / numberOfDrains;

                    if (pctComplete > pctCompleted)
                    {
                        // The reported percentage is scaled into 0–5, e.g. 7 of 20 drains outlined
                        // gives 7 × 5 / 20 = 1 and the text "35%".
                        progressUpdater?.Invoke(null, new ProgressChangedEventArgs(drainsOutlined * 5 / numberOfDrains, $"Outlining drains ({pctComplete}%)"));
                        pctCompleted = pctComplete;
                    }
                });

                // Read once so the parallel row bodies do not query the raster for each cell.
                var columnCount = outputRaster.ColumnCount;
                var rowCount = outputRaster.RowCount;
                var nullValue = outputRaster.NullValue;
                int pixelsCalculated = 0;
                pctCompleted = 0;
                // Columns run one at a time while each column's rows run in parallel, so progress
                // can be counted per finished column.
                for (int x = 0; x < columnCount; x++)
                {
                    Parallel.For(0, rowCount, y =>
                    {
                        var point = outputRaster.GridPoint2UTM(x, y);
                        // Values are always read from the unmodified input, so no result depends
                        // on the order in which cells are written.
                        var originalValue = elevation[x, y];
                        var change = originalValue;
                        double vectorValue = default;

                        // Null cells are never changed and add no volume.
                        if (originalValue != nullValue)
                        {
                            //interate touching drains
                            //loop like usual, persuing the lowest clip
                            change = originalValue;
                            // Starting from the original height and keeping the minimum means a
                            // cell can only be lowered, to the deepest value among the drains
                            // covering it.
                            foreach (var tuple in bitmasksNormalDrains)
                            {
                                var drain = tuple.drain;
                                //Quick bool for faster eval since it is pixelbased
                                if (tuple.pixels[x, y])
                                {
                                    // vectorValue is passed by reference and shared by every drain
                                    // tested for this cell.
                                    change = Math.Min(change, drain.GetVectorValue(outputRaster, point, originalValue, ref vectorValue));
                                }
                            }
                            // Cells that no drain lowers are left as copied.
                            if (change != originalValue)
                            {
                                lock (volumeLock)
                                {
                                    if (change < originalValue)
                                    {
                                        totalCutVolume += originalValue - change;
                                    }
                                    else
                                    {
                                        totalFillVolume += change - originalValue;
                                    }
                                }
                                // Each cell is written only by its own row iteration, so this
                                // write needs no lock.
                                outputRaster[x, y] = change;
                            }
                        }
                    });
                    if (progressUpdater != null)
                    {
                        ++pixelsCalculated;
                        var pctComplete = pixelsCalculated * 100 / columnCount;
                        if (pctComplete > pctCompleted)
                        {
                            // e.g. after 50 of 200 columns, the text shows 25% and the value is 5
                            // + 50 × 95 / 200 = 28.
                            progressUpdater(null, new ProgressChangedEventArgs(5 + pixelsCalculated * 95 / columnCount, $"Applying drainage ({pctComplete}%)"));
                            pctCompleted = pctComplete;
                        }
                    }
                }
                // The totals are sums of height differences per cell; the cell area turns them
                // into volumes.
                cutVolume = totalCutVolume * outputRaster.CellArea;
                fillVolume = totalFillVolume * outputRaster.CellArea;
            }
            // A colour table fitted to the result heights is set before it is returned.
            outputRaster.ColorTableList = MapLib.ColorTablesLib.CreateColorTableListFromContinuousColorTable(outputRaster);
            // The result raster travels as the user state of the final 100% report.
            progressUpdater?.Invoke(null, new ProgressChangedEventArgs(100, outputRaster));
            return outputRaster;
        }

        /// <summary>
        /// Used to find cut/fill ratios that are more precise than can be resolved over one function of batter angles
        /// </summary>
        private class CutFillSeeker
        {

            /// <summary>
            /// Holds two sample points (argument, cut, fill) and fits straight lines for cut and
            /// for fill through them, so the argument that gives the target cut/fill ratio can be
            /// solved directly.
            /// </summary>
            public readonly double cutFillRatio;
            public double argumentValue1, cutVolume1, fillVolume1;
            public double argumentValue2, cutVolume2, fillVolume2;

            public CutFillSeeker(double targetCutFillRatio, double argument1, double cut1, double fill1, double argument2, double cut2, double fill2)
            {
                cutFillRatio = targetCutFillRatio;
                argumentValue1 = argument1; cutVolume1 = cut1; fillVolume1 = fill1;
                argumentValue2 = argument2; cutVolume2 = cut2; fillVolume2 = fill2;
            }

            /// <summary>
            /// True when the two samples lie on opposite sides of the target ratio.
            /// </summary>
            public bool BracketsTarget() => (_ratio1 < cutFillRatio) ^ (_ratio2 < cutFillRatio);
            /// <summary>
            /// Solves cutIntercept + cutSlope·a = ratio·(fillIntercept + fillSlope·a) for a. E.g.
            /// samples (0, cut 100, fill 50) and (1, cut 20, fill 80) with target 1 give a = (100 −
            /// 50)/(30 + 80) ≈ 0.455, where both lines give about 63.6.
            /// </summary>
            public double EstimateBestArgumentValue() => (_cutIntercept - cutFillRatio * _fillIntercept) / (cutFillRatio * _fillSlope - _cutSlope);
            /// <summary>
            /// The slopes divide by the argument gap, so the two samples must have different
            /// arguments.
            /// </summary>
            private double _cutSlope => (cutVolume2 - cutVolume1) / (argumentValue2 - argumentValue1);
            private double _fillSlope => (fillVolume2 - fillVolume1) / (argumentValue2 - argumentValue1);
            private double _cutIntercept => cutVolume1 - _cutSlope * argumentValue1;
            private double _fillIntercept => fillVolume1 - _fillSlope * argumentValue1;
            private double _ratio1 => cutVolume1 / fillVolume1;
            private double _ratio2 => cutVolume2 / fillVolume2;

            /// <summary>
            /// Replaces one sample with the new one, keeping one on each side of the target when
            /// the two started on opposite sides. If sample 1 has the lower ratio, a new sample
            /// below the target replaces sample 1 and any other replaces sample 2; if sample 1 has
            /// the higher ratio, the roles swap.
            /// </summary>
            public void AdviseArgumentCutFill(double argumentValue, double cutVolume, double fillVolume)
            {
                if (cutVolume / fillVolume < cutFillRatio ^ _ratio1 > _ratio2)
                {
                    argumentValue1 = argumentValue;
                    cutVolume1 = cutVolume;
                    fillVolume1 = fillVolume;
                }
                else
                {
                    argumentValue2 = argumentValue;
                    cutVolume2 = cutVolume;
                    fillVolume2 = fillVolume;
                }
            }

        }

        /// <summary>
        /// Runs one drain-busting pass. It finds drains on the source surface, cuts them in, and
        /// blends the drained surface with the depression-filled surface, searching the blend for
        /// the target cut/fill ratio. It writes the result text, draws the preview and returns the
        /// blended surface. Volumes are measured against originalUserSource when one is given,
        /// otherwise against the source itself.
        /// </summary>
        public static RasterStore BustGilgaisOnce(BustGilgaisData data, RasterStore overrideSource = null, RasterStore originalUserSource = null,
            ProgressChangedEventHandler applyDrainsProgressUpdater = null, ProgressChangedEventHandler autoDrainProgressUpdater = null)
        {
            // Same timing output as in the iterative method, without a pass number.
            void outputDebugTime(string task)
            {
                if (_stopwatch != null)
                {
                    _stopwatch?.Stop();
                    Console.WriteLine($"PERFORMANCE\t{task}\t\t{_stopwatch.Elapsed.TotalSeconds}");
                    _stopwatch?.Restart();
                }
            }

            // Get actual elevation data
            RasterStoreFast actualElevation;
            // Without an override, the source is read from the chosen surface layer.
            if (overrideSource == null)
            {
                actualElevation = data.SurfaceLayer.GridLayer.ToRasterStore("Serialized Grid").ToFastRaster();
                outputDebugTime("ToFastRaster");
            }
            else
            {
                actualElevation = overrideSource.ToFastRaster();
            }

            //The drain algorithm populates a FirstDepressionFill. This shows how the land will behave if surface water
            //cannot drain at all, so it fills the depression an set the border level to be equal to the lowest area
            //that allows for surface drainage. We want to recreate that behaviour over our new surface.

            var autoDrainAlgorithm = new SurfaceLib.Models.AutoDrains(actualElevation.CellWidth)
            {
                SmoothStrength = 0,
                MinDrainDistance = data.MinimumGilgaiWidthMeters,
                MinDrainArea = data.MinimumGilgaiAreaSqMeters,
                MinDrainVolumeM3 = data.MinimumGilgaiVolumeCuMeters,
                MinDrainSlopePercent = data.MinDrainSlopePercent,
                KeepFirstDepressionFillRaster = true
            };


            // Setup drainage data
            var drains = autoDrainAlgorithm.CalculateAutoDrains(actualElevation, null, autoDrainProgressUpdater);
            // The surface with every depression filled up to its spill level; the blend search
            // treats it as the zero end.
            var drainageBoundarySurface = autoDrainAlgorithm.FirstDepressionFillRaster.ToFastRaster();
            // Only used as the fill at the zero end when no user source is given; otherwise it is
            // recomputed below.
            var drainageBoundaryVolume = autoDrainAlgorithm.FirstDepressionFillVolume;
            double totalCutVolume = 0;
            // Drains without a profile take their profile from this breached surface.
            RasterStoreFast breachedClone = autoDrainAlgorithm.BreachedRaster;

            #region Set Drain Main Ditch Profiles
            _stopwatch?.Restart();
            // The list is built once, so the parallel profiling below and the later drain surface
            // work on the same drain objects.
            drains = drains.ToList();
            var cancellationToken = data.BusyStatus.CancellationToken;
            {
                // drainsDone is incremented with Interlocked because the loop body runs on several
                // threads.
                int pctComplete = 0, drainsDone = 0, drainsCount = drains.Count();
                Parallel.ForEach(drains, drain =>
                {
                    // Each drain is given the ditch shape from the control panel before it is
                    // profiled.
                    drain.IsRoad = false;

                    // Sets drain properties from drainage control panel
                    drain.DrainBottomWidth = data.BottomWidth;
                    drain.BatterAnglePercentage = data.BatterGrade;

                    // If the auto-drain algorithm didn't provide a profile, set it from the surface
                    if (drain.DrainProfile == null)
                    {
                        // The minimum drain slope is passed on, so a drain profiled here keeps at
                        // least that fall.
                        drain.SetDrainProfileFromSurface(breachedClone, calcNextPointsUpToDrain: true, data.MinDrainSlopePercent);
                    }

                    Interlocked.Increment(ref drainsDone);
                    int pctCompleteNow = (drainsDone) * 100 / drainsCount;
                    if (pctCompleteNow > pctComplete)
                    {
                        // The percentage argument is fixed at 100; the auto-drain callback ignores
                        // it and only the text carries the percentage.
                        autoDrainProgressUpdater?.Invoke(null, new ProgressChangedEventArgs(100, $"Profiling ({pctCompleteNow}%)"));
                        pctComplete = pctCompleteNow;
                    }
                    // Checked after each drain, so a cancel stops profiling within one drain per
                    // thread.
                    cancellationToken.ThrowIfCancellationRequested();
                });
            }
            outputDebugTime("Set drain profiles");
            #endregion Set Drain Main Ditch Profiles

            // The pixel path is used; its cut and fill here are already multiplied by the cell
            // area.
            RasterStoreFast elevationWithAutoDrains = CreateDrainsSurface(actualElevation, drains, out double cutVolume, out var fillVolume, useSweep: false, applyDrainsProgressUpdater, cancellationToken);
            outputDebugTime("Create drained surface");

            #region ratios
            double cellArea = actualElevation.CellArea;
            double[,] userOriginalGridForC;
            // Without a user source, the volumes from the drain surface are used and the zero end
            // of the search has no cut.
            if (originalUserSource == null)
            {
                userOriginalGridForC = actualElevation.Grid;
            }
            else
            {
                // With a user source, both ends are measured again against the user's grid, so
                // every volume in the search shares one baseline.
                userOriginalGridForC = originalUserSource.GetGrid();

                (_, totalCutVolume, drainageBoundaryVolume) = GridHelpers.CompareAndGetCutFill(userOriginalGridForC, drainageBoundarySurface.Grid, actualElevation.NullValue, 0, 0);//Swive
                // Comparison results are per-cell sums and become volumes only after this
                // multiplication.
                totalCutVolume *= cellArea; drainageBoundaryVolume *= cellArea;
                (_, cutVolume, fillVolume) = GridHelpers.CompareAndGetCutFill(userOriginalGridForC, elevationWithAutoDrains.Grid, actualElevation.NullValue, 0, 0);//Plane and drains
                cutVolume *= cellArea; fillVolume *= cellArea;
            }
            #endregion ratios

            #region Seek partial resolution ratio between minimum and maximum battering
            var nullValue = actualElevation.NullValue;
            // Cut can come back negative from the comparison, and the seeker works with
            // magnitudes.
            totalCutVolume = Math.Abs(totalCutVolume);
            cutVolume = Math.Abs(cutVolume);
            // Argument 0 stands for the depression-filled surface and argument 1 for the drained
            // surface, each with the cut and fill measured above.
            var seeker = new CutFillSeeker(data.CutFillRatio, 0, Math.Abs(totalCutVolume), drainageBoundaryVolume, 1.0, cutVolume, fillVolume);
            // Keeps the source's geometry; its grid is replaced by the chosen blend after the
            // search.
            var resultsRasterFast = actualElevation.Clone();

            var drainedGrid = elevationWithAutoDrains.Grid;
            var drainageBoundaryGrid = drainageBoundarySurface.Grid;
            double[,] workingGrid;
            double cutRatio;
            double startCutValue, startFillValue;
            // Counts search passes; the search stops after six.
            int depth = 0;
            bool estimateInRange = true;
            bool repeatSearch;
            bool continueSearch;
            do
            {
                depth++;
                // The token is read again from the busy status on each pass before checking for a
                // cancel.
                cancellationToken = data.BusyStatus.CancellationToken; cancellationToken.ThrowIfCancellationRequested();
                // With the samples above this gives about 0.455, so the first blend lies between
                // the filled and drained surfaces.
                var newValueEstimate = seeker.EstimateBestArgumentValue();

                // If the estimated value is too far outside the tested range, clamp it and stop after this pass
                if (newValueEstimate < -0.2)
                {
                    estimateInRange = false;
                    // Estimates outside −0.2 to 1.2 are clamped, and the loop stops after testing
                    // the clamped blend. E.g. an estimate of 1.7 is tested as 1.2.
                    newValueEstimate = -0.2;
                } 
                else if (newValueEstimate > 1.2)
                {
                    estimateInRange = false;
                    newValueEstimate = 1.2;
                }

                // create segment from given data
                workingGrid = GridHelpers.InterpolateGridsToNewGrid(drainedGrid, drainageBoundaryGrid, newValueEstimate, nullValue);

                // test for cut/fill values
                cutRatio = GridHelpers.GridToCutFillRatio(GridHelpers.SubtractGridsToNewGrid(workingGrid, userOriginalGridForC, nullValue), nullValue, out startCutValue, out startFillValue);
                // Cut and fill of the blend against the user's grid, turned into volumes; they are
                // also the volumes shown in the result text.
                startCutValue *= cellArea;
                startFillValue *= cellArea;

                // Assume that the first argument is being adjusted and the second is going to stay constant
                // Also automatically assigns to the bracket closest to the target.
                var batterGradeError = cutRatio - data.CutFillRatio;
                // The tested blend becomes one of the two samples, so the next estimate comes from
                // a closer pair.
                seeker.AdviseArgumentCutFill(newValueEstimate, startCutValue, startFillValue);
                // recursion check values
                continueSearch = Math.Abs(batterGradeError) > 0.001; // stop if close enough
                // The search stops once the ratio is within 0.001 of the target or after six
                // blends; the last blend tested is kept either way.
                repeatSearch = continueSearch && depth < 6; // stop after too many tries
            } while (repeatSearch & estimateInRange);

            // The result is the last blend tested, even if it did not reach the target.
            resultsRasterFast.Grid = workingGrid;

            #endregion Seek partial resolution ratio between minimum and maximum battering

            #region Output Statistics
            // Area of the counted cells, used to express cut and fill per unit area.
            var area = resultsRasterFast.ZStatistics.Count * cellArea;
            var cutPercentage = String.Empty;
            // When both volume and area are zero the division gives NaN, and the per-area suffix
            // is left out.
            double cutUnits = Units.CubicMeters2ChosenVolumeUnits(startCutValue) / Units.SquareMeters2ChosenAreaUnits(area);
            if (!double.IsNaN(cutUnits))
                cutPercentage = $" ({cutUnits:N1}{Units.CurrentSolidVolumeUnitAbbreviation()}/{Units.CurrentAreaUnitAbbreviation()})";
            var fillPercentage = String.Empty;
            double fillUnits = Units.CubicMeters2ChosenVolumeUnits(startFillValue) / Units.SquareMeters2ChosenAreaUnits(area);
            if (!double.IsNaN(fillUnits))
                fillPercentage = $" ({fillUnits:N1}{Units.CurrentSolidVolumeUnitAbbreviation()}/{Units.CurrentAreaUnitAbbreviation()})";
            // The result text uses the user's chosen volume and area units.
            data.CutFillRatioText = $"Result cut/fill ratio: {cutRatio:F3}\nCut volume: {Units.FormatAsChosenVolumeUnits(startCutValue)}{cutPercentage}\nFill volume: {Units.FormatAsChosenVolumeUnits(startFillValue)}{fillPercentage}";

            outputDebugTime("Balancing/stats");
            #endregion Output Statistics

            #region Draw overlay to map
            // Height range of the non-null cells, used to stretch the preview colours.
            double minValue = double.MaxValue, maxValue = double.MinValue;
            // Grid is indexed [row, column], so dimension 0 gives the rows.
            for (int y = 0; y < resultsRasterFast.Grid.GetLength(0); ++y)
            {
                for (int x = 0; x < resultsRasterFast.Grid.GetLength(1); ++x)
                {
                    double v = resultsRasterFast.Grid[y, x];
                    if (v != nullValue)
                    {
                        minValue = v < minValue ? v : minValue;
                        maxValue = v > maxValue ? v : maxValue;
                    }
                }
            }

            BitmapSource resultBitmap = MapLib.RasterBitmapHelpers.CreateBitmapUsingContinuousColors(resultsRasterFast, new DataStatistics { Minimum = minValue, Maximum = maxValue });
            // The preview is drawn only when a bitmap exists and the layer's editor has a map
            // control.
            if (resultBitmap != null && data.Editor is OverlayEditor editor && editor.MapControl != null)
            {
                // This method runs on a worker thread under Update, so the map layer is changed
                // through the UI dispatcher.
                CommonLib.HelperCode.DispatcherHelper.RunOnUI(() =>
                {
                    editor.MapControl.AddRasterData(BUSTED_LAYER_NAME, resultsRasterFast.Envelope, resultBitmap);
                    editor.MapControl.SetLayerOpacity(BUSTED_LAYER_NAME, 1);
                });
                // ResultsIn becomes true only when a preview has been sent to the map.
                data.ResultsIn = true;
            }

            #endregion Draw overlay to map

            outputDebugTime("Preview layer");

            // Each call of this method redraws the preview, so the iterative run shows the result
            // of every pass.
            return resultsRasterFast;
        }

        #region implementation

        /// <summary>
        /// Only the temporary preview layer is removed; ResultRasterStore is not reset here.
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteRasterLayer(BUSTED_LAYER_NAME);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            var data = Layer as BustGilgaisData;
            // A new source surface makes the old result and its preview meaningless, so both are
            // discarded.
            if (args.PropertyName == nameof(data.SurfaceLayer))
            {
                data.ResultRasterStore = null;
                MapControl.DeleteRasterLayer(BUSTED_LAYER_NAME);
            }
        }

        /// <summary>
        /// The controls window binds to this layer and is owned by the editor's parent window.
        /// </summary>
        public override Window CreateControlWindow()
        {
            return new WindowBustGilgaisControls { DataContext = Layer, Owner = ParentWindow };
        }

        /// <summary>
        /// Passes the layer and the names of six of its properties to InitializeProperties.
        /// </summary>
        public void OnLoaded()
        {
            InitializeProperties(Layer as BustGilgaisData,
                nameof(BustGilgaisData.BatterGrade)
                , nameof(BustGilgaisData.MinDrainSlopePercent)
                , nameof(BustGilgaisData.CutFillRatio)
                , nameof(BustGilgaisData.BottomWidth)
                , nameof(BustGilgaisData.SlopeRateUpperDistanceMeters)
                , nameof(BustGilgaisData.SlopeRateUpperDeflection));
        }

        public void OnClosing()
        {
            // Hides the busy indicator when the controls close; a running calculation is not
            // cancelled here.
            Layer.BusyStatus.ShowBusyIndicator = false;
        }

        /// <summary>
        /// Clears the old result and preview first so nothing stale stays visible while the new run
        /// starts.
        /// </summary>
        public void Calculate()
        {
            (Layer as BustGilgaisData).ResultRasterStore = null;
            MapControl.DeleteRasterLayer(BUSTED_LAYER_NAME);
            // Update is async void, so Calculate returns before the busting finishes.
            Update();
        }

        #endregion implementation
    }
}
