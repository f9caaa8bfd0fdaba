/*
 * Finds depressions (pits) in the active elevation surface and lets the user inspect one of them
 * on the map. A priority flood fill over the surface raster gives a depth raster, which is drawn
 * as a temporary map layer. A click inside it selects the zone that
 * GridHelpers.GetMagicWandBitArray returns. That zone's cell depths are sorted to build cumulative
 * area and volume curves, OxyPlot charts and a text table. Changing the freeboard or the stats
 * format reruns only the freeboard step, which reuses the curves and mask from the last selection.
 * The three workers run through throttles with a cancellation token, and map changes are posted to
 * the UI thread.
 */
using ControlGradeDesign.Overlays.Depressions;
using System;
using System.Collections.Generic;
using Mapper;
using OxyPlot;
using System.Windows;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.ComponentModel;
using System.Collections;
using MapLib;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using ControlLayerManagement.Models;
using ControlGradeDesign;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using System.Text;
using System.Linq;
using ControlOverlays;
using ControlOverlays.Models;
using System.Threading;
using System.Windows.Media;
using NGettext.Wpf;

namespace ControlDepressions
{
    /// <summary>
    /// Overlay editor that owns the depression layer's calculations, and moves results between the
    /// DepressionsData layer and the map control.
    /// </summary>
    public class DepressionsEditor : OverlayEditor
    {
        #region Constants and derived properties

        /// <summary>
        /// The same name adds the raster layer, deletes it in Clear and sets its opacity, so all
        /// three must use this value.
        /// </summary>
        public const string DEPRESSIONS_LAYER_NAME = "Depressions Layer (Temporary)";

        /// <summary>
        /// Null if Layer is not a DepressionsData; the constructor subscribes through it, so it
        /// assumes the cast succeeds.
        /// </summary>
        private DepressionsData _data => Layer as DepressionsData;

        /// <summary>
        /// Cached surface raster. It is rebuilt only when null, which happens at start-up and after
        /// Update(true).
        /// </summary>
        private MapLib.RasterStoreFast _sourceRasterStore;
        /// <summary>
        /// Each throttle wraps one worker that takes a CancellationToken; Kick requests a run and
        /// Cancel stops it.
        /// </summary>
        private Throttle _updateThrottler;
        private Throttle _samplerThrottler;
        private Throttle _freeboardThrottler;
        private int _selectedTabIndex;

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            // setValue raises change notification, so setting 1 after a successful sample switches
            // the bound window tab.
            set => setValue(ref _selectedTabIndex, value);
        }

        #endregion Constants and derived properties

        #region Setup/shutdown

        public DepressionsEditor(Mapper.MapControl mapper, DepressionsData layer) : base(mapper, layer)
        {
            // All three workers are started only through Kick, never called directly, so
            // overlapping requests go through the throttle.
            _updateThrottler = new Throttle(50, recalculateDepressions);
            _samplerThrottler = new Throttle(50, sampleSingleDepression);
            _freeboardThrottler = new Throttle(50, freeboardUpdater);
            // Only FreeboardM and StatsFormat are handled here; other layer properties are routed
            // through OnLayerPropertyChanged.
            _data.PropertyChanged += data_PropertyChanged;
        }

        /// <summary>
        /// Needs a depression already sampled by sampleSingleDepression, because it reads that
        /// depression's curves, plots and Mask.
        /// </summary>
        private void freeboardUpdater(CancellationToken cancellationToken)
        {
            // Runs first because it changes the freeboard series inside both plot models; the
            // InvalidatePlot(true) calls below then redraw them with the updated data.
            updateFreeboardDetails(_data, cancellationToken);

            // The stored FreeboardMask is what ConvertDepressionSelectionToPolygon prefers over
            // the full mask.
            _data.ChosenDepression.FreeboardMask = updateSelectionWithFreeboard(MapControl, _data.ResultRasterStore, _data.ChosenDepression, _data.FreeboardM, cancellationToken);

            _data.ChosenDepression.DepressionFillModel.InvalidatePlot(true);
            _data.ChosenDepression.DepressionAreaModel.InvalidatePlot(true);
        }

        private void data_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Both inputs feed only the freeboard figures and the stats text, so the costly
                // depression recalculation is not repeated.
                case nameof(DepressionsData.FreeboardM):
                case nameof(DepressionsData.StatsFormat):
                    _freeboardThrottler.Kick();
                    break;
            }
        }

        /// <summary>
        /// Returns the part of the chosen depression that still holds water once the freeboard is
        /// removed, and draws its outline as the selection.
        /// </summary>
        private static BitArray updateSelectionWithFreeboard(Mapper.MapControl mapControl, MapLib.RasterStoreFast depressions, Depression chosenDepression, double freeboardM, CancellationToken cancellationToken)
        {
            // Builds a mask over the whole depth grid from the freeboard and the depression's
            // maximum depth.
            var fullZonedMask = GridHelpers.CreateSingleZone(depressions.Grid, freeboardM, chosenDepression.MaxDepthM, cancellationToken);

            // BitArray.And changes fullZonedMask in place and returns it, so chosenDepression.Mask
            // stays unchanged and can be reused for later freeboard values.
            var freeboardMask = fullZonedMask.And(chosenDepression.Mask);

            tryUpdateSelectedArea(mapControl, freeboardMask, depressions, cancellationToken);

            return freeboardMask;
        }

        #endregion Setup/shutdown

        #region Methods to support the actual display and analysis

        /// <summary>
        /// Throttled worker that rebuilds the depth raster from the active surfaces; filter or
        /// minimum-depth changes and Update lead here.
        /// </summary>
        private void recalculateDepressions(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Old results are cleared before any work, so a cancelled or failed run leaves no
            // stale raster or area behind.
            _data.ResultRasterStore = null;
            _data.ResultBitmap = null;
            _data.DepressionAreaM2 = 0;

            // The surface is reloaded only when the cache is empty, so filter changes reuse the
            // previous raster.
            if (_sourceRasterStore is null)
            {
                //grab the surfaces again.
                var elevationLayers = _data.ProjVars.ElevationLayers.GetActiveRealSurfaces();

                //HAXX: see if there's a single combined surface layer...
                if (elevationLayers.Count > 1)
                {
                    // With more than one active surface, they are merged and that single grid is
                    // used.
                    var combined = ElevationLayerVariables.CombineSurfaces(elevationLayers);

                    cancellationToken.ThrowIfCancellationRequested();

                    _sourceRasterStore = combined.GridLayer.ToRasterStore("Serialized Grid", SurfaceLayerTypesV2.UndefinedOrUnknown);
                }
                else if (elevationLayers.Count == 1)
                {
                    // If there are no active surfaces, _sourceRasterStore stays null and no
                    // depression raster is produced.
                    _sourceRasterStore = elevationLayers[0].GridLayer.ToRasterStore("Serialized Grid", SurfaceLayerTypesV2.UndefinedOrUnknown);
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            if (_sourceRasterStore != null)
            {
                // The two false flags give positive depths and set non-depression cells to the
                // null value, which sampleSingleDepression relies on when it tests for 0 and
                // NullValue.
                createDepressions2(
                    _sourceRasterStore,
                    false,
                    false,
                    _data.FilterDepressions,
                    _data.MinDepressionsDepth,
                    cancellationToken);
            }
            // A freeboard mask made against the old raster no longer matches, so it is dropped
            // even when nothing was recalculated.
            _data.ChosenDepression.FreeboardMask = null;
        }

        /// <summary>
        /// Throttled worker for a map click. It selects the depression under SearchFromUtm, builds
        /// its curves and plots, and fills in the chosen depression.
        /// </summary>
        private void sampleSingleDepression(CancellationToken cancellationToken)
        {
            var chosenDepression = _data.ChosenDepression;
            var refPoint = chosenDepression.SearchFromUtm;
            var depressions = _data.ResultRasterStore;

            // A depression is sampled only when the click maps to a grid cell and that cell holds
            // a real depth, neither 0 nor the null value; otherwise the else branch clears the
            // selection.
            if (!(depressions is null) &&
                depressions.Utm2GridPoint(refPoint) is var testPoint && testPoint != null &&
                depressions[testPoint.Value] != 0 &&
                depressions[testPoint.Value] != depressions.NullValue)
            {
                // An infinite tolerance is passed, so the zone is not limited by depth differences
                // from the clicked cell.
                var zoneMask = GridHelpers.GetMagicWandBitArray(depressions.Grid, depressions.Envelope, depressions.NullValue, refPoint, double.PositiveInfinity, true, cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                var depths = new List<double>();

                foreach (var depthPoint in GridHelpers.EnumerateLocations(zoneMask, depressions))
                {
                    depths.Add(depressions[depthPoint]);

                    cancellationToken.ThrowIfCancellationRequested();
                }

                // Sorting deepest first is the order CalculateVolumeAndAreaData requires; the
                // first entry is then the maximum depth.
                depths.Sort((a, b) => b.CompareTo(a));

                chosenDepression.MaxDepthM = depths.FirstOrDefault();
                // When the freeboard equals or exceeds the deepest point, no water can be held;
                // the flag records that case.
                chosenDepression.IsShallowerThanFreeboard = _data.FreeboardM >= chosenDepression.MaxDepthM;

                var calcResult = CalculateVolumeAndAreaData(depths, depressions.CellArea, cancellationToken);
                chosenDepression.AreaM2AtDepthsM = calcResult.areaList;
                chosenDepression.VolumeM3AtDepthsM = calcResult.volumeList;

                // The last curve point is the full depression, so its Y gives the total volume and
                // area.
                chosenDepression.MaxVolumeM3 = chosenDepression.VolumeM3AtDepthsM.LastOrDefault().Y;
                chosenDepression.MaxAreaM2 = chosenDepression.AreaM2AtDepthsM.LastOrDefault().Y;

                chosenDepression.DepressionFillModel = makeDepressionVolumePlot(chosenDepression.VolumeM3AtDepthsM, cancellationToken);
                chosenDepression.DepressionAreaModel = makeDepressionAreaPlot(chosenDepression.AreaM2AtDepthsM, cancellationToken);

                // Runs after both plot models exist, because it adds the freeboard lines to them.
                updateFreeboardDetails(_data, cancellationToken);

                // Any earlier freeboard mask belonged to the previous selection, so the outline
                // drawn is the full zone until freeboardUpdater runs.
                _data.ChosenDepression.FreeboardMask = null;
                tryUpdateSelectedArea(MapControl, zoneMask, depressions, cancellationToken);

                // Stored after the outline is drawn; updateSelectionWithFreeboard and
                // ConvertDepressionSelectionToPolygon read it later.
                chosenDepression.Mask = zoneMask; //Needed by the MD recalculation methods.
                chosenDepression.IsPopulated = true;
                SelectedTabIndex = 1;

            }
            else
            {
                //No depression under this picker
                DispatcherHelper.RunOnUI(() => MapControl?.DeleteSelectionLayer());
                // Leaves the previous curves in place but marks them as not populated.
                chosenDepression.IsPopulated = false;
            }
        }

        /// <summary>
        /// Works out the mask outline on the calling worker thread, then posts only the map update
        /// to the UI thread; it does nothing when there is no map control.
        /// </summary>
        private static void tryUpdateSelectedArea(Mapper.MapControl mapControl, BitArray mask, RasterStoreFast depressions, CancellationToken cancellationToken)
        {
            if (mapControl is null)
            {
                return;
            }

            var zoneBoundaries = GridHelpers.GetBoundariesFromMask(mask, depressions.Envelope, depressions.ColumnCount, depressions.RowCount, depressions.CellWidth, cancellationToken);

            DispatcherHelper.RunOnUI(() => mapControl.SetSelectionLayer(zoneBoundaries));
        }

        /// <summary>
        /// Builds the area-versus-depth chart. Area runs along a top axis labelled as a percentage
        /// of the full area, and depth runs up the vertical axis.
        /// </summary>
        private static PlotModel makeDepressionAreaPlot(List<Point> areaM2AtDepthsM, CancellationToken cancellationToken)
        {
            var areaPlotModel = new PlotModel();

            // The last point holds the largest cumulative area, so the axis labels divide by it to
            // show percentages.
            var maxArea = Units.SquareMeters2ChosenAreaUnits(areaM2AtDepthsM.LastOrDefault().Y);
            cancellationToken.ThrowIfCancellationRequested();

            // StartPosition 1 and EndPosition 0 reverse the axis, and MajorStep of a tenth of the
            // maximum puts ticks at 10% intervals.
            areaPlotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Top,
                LabelFormatter = x => (x / maxArea).ToString("P0"),
                Title = "% Area",
                MajorStep = 0.1 * maxArea,
                StartPosition = 1,
                EndPosition = 0,
            });

            areaPlotModel.Axes.Add(new LinearAxis
            {
                LabelFormatter = x => x + Units.CurrentWaterDepthUnitAbbreviation(),
                Title = "Depth",
            });

            // In OxyPlot tracker strings, {2} is the point's X value (area here) and {4} its Y
            // value (depth).
            var areaSeries = new AreaSeries
            {
                Color = OxyColors.Blue,
                Fill = OxyColors.LightBlue,
                TrackerFormatString = $"Area={{2:N2}}{Units.CurrentAreaUnitAbbreviation()}\nDepth={{4:N2}}{Units.CurrentLengthUnitAbbreviation()}",
                CanTrackerInterpolatePoints = true,
            };

            cancellationToken.ThrowIfCancellationRequested();

            //Cap the number of points displayed to allow UI to remain responsive.

            const int MAX_POINTS = 100;

            // Small curves are plotted point by point; X is the converted area and Y the converted
            // depth from the point's X.
            if (areaM2AtDepthsM.Count <= MAX_POINTS)
            {
                areaM2AtDepthsM.ForEach(areaAtDepth =>
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var x = Units.SquareMeters2ChosenAreaUnits(areaAtDepth.Y);
                    var y = Units.Meters2ChosenLengthUnits(areaAtDepth.X);
                    areaSeries.Points.Add(new DataPoint(x, y));
                });
            }
            else
            {
                // Larger curves are thinned to 101 points that always include the first and last.
                // For example, with 251 points lastIndex is 250, so index 1 maps to 2, index 50 to
                // 125 and index 100 to 250, using integer division.
                var lastIndex = areaM2AtDepthsM.Count - 1;

                for (var index = 0; index <= MAX_POINTS; index++)
                {
                    var actualIndex = index * lastIndex / MAX_POINTS;
                    var areaAtDepth = areaM2AtDepthsM[actualIndex];

                    cancellationToken.ThrowIfCancellationRequested();

                    var x = Units.SquareMeters2ChosenAreaUnits(areaAtDepth.Y);
                    var y = Units.Meters2ChosenLengthUnits(areaAtDepth.X);
                    areaSeries.Points.Add(new DataPoint(x, y));
                }
            }

            areaPlotModel.Series.Add(areaSeries);

            return areaPlotModel;
        }

        /// <summary>
        /// Same layout and thinning as the area chart, but with volume along the top axis, read as
        /// "% Full".
        /// </summary>
        private static OxyPlot.PlotModel makeDepressionVolumePlot(List<Point> volumeM3AtDepthsM, CancellationToken cancellationToken)
        {
            var volumePlotModel = new PlotModel();
            // The last point holds the full-depression volume, which is the 100% reference for the
            // top axis labels.
            var maxVolume = Units.CubicMeters2ChosenIrrigationVolumeUnits(volumeM3AtDepthsM.LastOrDefault().Y);
            cancellationToken.ThrowIfCancellationRequested();

            volumePlotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Top,
                LabelFormatter = x => (x / maxVolume).ToString("P0"),
                Title = "% Full",
                MajorStep = 0.1 * maxVolume,
                StartPosition = 1,
                EndPosition = 0,
            });

            volumePlotModel.Axes.Add(new LinearAxis
            {
                LabelFormatter = x => x + Units.CurrentWaterDepthUnitAbbreviation(),
                Title = "Depth",
            });

            var volumeSeries = new AreaSeries
            {
                Color = OxyColors.Blue,
                Fill = OxyColors.LightBlue,
                TrackerFormatString = $"Volume={{2:N1}}{Units.CurrentIrrigationVolumeUnitAbbreviation()}\nDepth={{4:N2}}{Units.CurrentLengthUnitAbbreviation()}",
                CanTrackerInterpolatePoints = true,
            };

            cancellationToken.ThrowIfCancellationRequested();

            //Cap the number of points displayed to allow UI to remain responsive.

            const int MAX_POINTS = 100;

            if (volumeM3AtDepthsM.Count <= MAX_POINTS)
            {
                volumeM3AtDepthsM.ForEach(volumeAtDepth =>
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var x = Units.CubicMeters2ChosenIrrigationVolumeUnits(volumeAtDepth.Y);
                    var y = Units.Meters2ChosenLengthUnits(volumeAtDepth.X);
                    volumeSeries.Points.Add(new DataPoint(x, y));
                });
            }
            else
            {
                var lastIndex = volumeM3AtDepthsM.Count - 1;

                for (var index = 0; index <= MAX_POINTS; index++)
                {
                    var actualIndex = index * lastIndex / MAX_POINTS;
                    var volumeAtDepth = volumeM3AtDepthsM[actualIndex];

                    cancellationToken.ThrowIfCancellationRequested();

                    var x = Units.CubicMeters2ChosenIrrigationVolumeUnits(volumeAtDepth.Y);
                    var y = Units.Meters2ChosenLengthUnits(volumeAtDepth.X);
                    volumeSeries.Points.Add(new DataPoint(x, y));
                }
            }

            volumePlotModel.Series.Add(volumeSeries);

            return volumePlotModel;
        }

        /// <summary>
        /// Recomputes everything that depends on the freeboard: the usable volume and area, the
        /// dashed freeboard lines on both charts, and the stats text.
        /// </summary>
        private static void updateFreeboardDetails(DepressionsData dataModel, CancellationToken cancellationToken)
        {
            var depression = dataModel.ChosenDepression;
            var freeboard = dataModel.FreeboardM;

            //Lerp the freeboard calculated volume and area values :/

            var freeboardElevationM = Math.Max(0, depression.VolumeM3AtDepthsM.LastOrDefault().X - freeboard);
            cancellationToken.ThrowIfCancellationRequested();

            // The volume and area curves are both keyed by water height, so the same height reads
            // off each curve.
            depression.FreeboardVolumeM3 = PolyLineUtils.InterpolateForY(depression.VolumeM3AtDepthsM, freeboardElevationM, out _);
            cancellationToken.ThrowIfCancellationRequested();

            depression.FreeboardAreaM2 = PolyLineUtils.InterpolateForY(depression.AreaM2AtDepthsM, freeboardElevationM, out _);
            cancellationToken.ThrowIfCancellationRequested();

            // The string tags let a later call find and replace the line it added before.
            updateFreeboardLine(depression.DepressionFillModel, freeboard, depression.VolumeM3AtDepthsM, VOL_FREEBOARD_NAME, "Volume", "N1", Units.CubicMeters2ChosenIrrigationVolumeUnits, Units.CurrentIrrigationVolumeUnitAbbreviation());
            cancellationToken.ThrowIfCancellationRequested();

            updateFreeboardLine(depression.DepressionAreaModel, freeboard, depression.AreaM2AtDepthsM, AREA_FREEBOARD_NAME, "Area", "N2", Units.SquareMeters2ChosenAreaUnits, Units.CurrentAreaUnitAbbreviation());

            depression.AnalysisInfo = CalculateWaterStats(depression.AreaM2AtDepthsM, depression.VolumeM3AtDepthsM, freeboard, dataModel.StatsFormat, cancellationToken);
        }

        private const string VOL_FREEBOARD_NAME = "DEPRESSION_PLOT_VOLUME_FREEBOARD";
        private const string AREA_FREEBOARD_NAME = "DEPRESSION_PLOT_AREA_FREEBOARD";

        /// <summary>
        /// Swaps in a new freeboard series. The old one is removed first so each tag matches at
        /// most one series, which the SingleOrDefault lookup in removeSeriesByTag requires.
        /// </summary>
        private static void updateFreeboardLine(PlotModel plot, double freeboard, List<Point> dataPoints, string seriesTag, string valueName, string valueFormat, Func<double, double> valueConverter, string valueUnits)
        {
            removeSeriesByTag(plot, seriesTag);

            // removeSeriesByTag already tolerates a null plot; the check here stops a new series
            // being built for a plot that doesn't exist.
            if (plot is null) return;

            var newSeries = makeVolumeFreeboardLine(freeboard, dataPoints, seriesTag, valueName, valueFormat, valueConverter, valueUnits);

            // A null series means the freeboard is NaN or there is no curve, and then the chart is
            // left without a freeboard line.
            if (newSeries is null) return;

            plot.Series.Add(newSeries);
        }

        private static void removeSeriesByTag(PlotModel plot, string seriesTag)
        {
            // Tags are compared as strings, so any object whose ToString matches the constant
            // counts.
            var series = plot?.Series.SingleOrDefault(s => string.Equals(s.Tag?.ToString(), seriesTag, StringComparison.InvariantCulture));

            //remove the prior line
            if (series != null)
            {
                plot.Series.Remove(series);
            }
        }

        /// <summary>
        /// Builds a three-point dashed line: across at the freeboard water level from the full
        /// value, over to the curve, then down to depth 0.
        /// </summary>
        private static OxyPlot.Series.Series makeVolumeFreeboardLine(double freeboard, List<Point> dataPoints, string seriesTag, string valueName, string valueFormat, Func<double, double> valueConverter, string valueUnits)
        {
            if (double.IsNaN(freeboard) || dataPoints is null || !dataPoints.Any())
            {
                return null;
            }

            // The water height left after freeboard, clamped at 0; it is the same rule
            // updateFreeboardDetails uses.
            var targetUtmDepth = Math.Max(0, dataPoints.LastOrDefault().X - freeboard);
            var targetValueM = PolyLineUtils.InterpolateForY(dataPoints, targetUtmDepth, out _);

            var freeboardLine = new LineSeries()
            {
                Title = Translation._("Freeboard"),
                Color = OxyColors.DarkSlateGray,
                Tag = seriesTag,
                TrackerFormatString = $"{valueName}={{2:{valueFormat}}}{valueUnits}\nDepth={{4:N2}}{Units.CurrentLengthUnitAbbreviation()}",
                CanTrackerInterpolatePoints = false,
                StrokeThickness = 1.9,
                Dashes = new[] { 3.0, 2.0 }
            };

            //start the line in the water part of the depression
            freeboardLine.Points.Add(new DataPoint(valueConverter(dataPoints.LastOrDefault().Y), Units.Meters2ChosenLengthUnits(targetUtmDepth)));

            //bend the corner
            freeboardLine.Points.Add(new DataPoint(valueConverter(targetValueM), Units.Meters2ChosenLengthUnits(targetUtmDepth)));

            //drop to the x-axis (which might no longer be 0 since we might well be reducing the water volume)
            freeboardLine.Points.Add(new DataPoint(valueConverter(targetValueM), 0));

            return freeboardLine;
        }

        /// <summary>
        /// Turns depths sorted deepest first into cumulative area and volume curves against water
        /// height above the deepest cell. Each cell adds pixelArea, and volume grows by the current
        /// area times the height gained. For example, depths 3,2,2,1 with pixelArea 1 give volume
        /// points (0,0),(1,1),(1,1),(2,4),(3,8); 8 equals the sum of the depths. An empty list
        /// fails at index 0.
        /// </summary>
        public static (List<Point> areaList, List<Point> volumeList) CalculateVolumeAndAreaData(List<double> decreasingDepths, double pixelArea, CancellationToken cancellationToken = default(CancellationToken))
        {
            //In order to make the dynamic freeboard feature work, we need to know the cumulative area and volume data structures for both
            //vs elevation.

            var areaList = new List<Point>(decreasingDepths.Count) { new Point(0, 0) };   // Start at origin point
            var volumeList = new List<Point>(decreasingDepths.Count) { new Point(0, 0) }; // Start at origin point
            var currentArea = 0.0;
            var currentVolume = 0.0;
            // The first entry must be the largest, because each later height is measured from it.
            var maxDepth = decreasingDepths[0];
            var lastDepth = 0.0;

            // The first cell is accounted for by the origin point; its area is added at the next
            // step.
            foreach (var depth in decreasingDepths.Skip(1))
            {
                var height = maxDepth - depth;

                cancellationToken.ThrowIfCancellationRequested();

                //We use lastDepth as the starting point - even if it's zero, that's fine since the increment will be
                //zero, which means no increment to volume - this handles any duplicate values properly.
                areaList.Add(new Point(height, currentArea += pixelArea));
                // currentArea has already been increased by the += on the line above, so the slice
                // from lastDepth to height uses the area including this cell.
                volumeList.Add(new Point(height, currentVolume += (currentArea * (height - lastDepth))));

                lastDepth = height;
            }

            // Closes the curve at the full height maxDepth, which is the level of the shallowest
            // cell, adding the last cell's area and the final slice.
            areaList.Add(new Point(maxDepth, currentArea += pixelArea));
            volumeList.Add(new Point(maxDepth, currentVolume += (currentArea * (maxDepth - lastDepth))));

            return (areaList, volumeList);
        }

        /// <summary>
        /// Produces the text report: a summary table at 100, 75, 50 and 25 percent of the usable
        /// height, then a detailed table going down from the usable height to 0 with a row at each
        /// 10% mark in between.
        /// </summary>
        public static string CalculateWaterStats(List<Point> areas, List<Point> volumes, double freeboard, StatsFormat statsFormat, CancellationToken cancellationToken)
        {
            var stats = new StringBuilder();

            stats.AppendLine("Volume and surface area of water stored (at % depth)");
            stats.AppendLine($"Note: this takes freeboard ({Units.FormatAsChosenLengthUnits(freeboard, "F2")}) into consideration");

            // The usable height is the full height minus the freeboard. When nothing is left, only
            // a message is returned, and the two header lines already added are discarded.
            var max = Math.Max(0, volumes.LastOrDefault().X - freeboard);
            if (max <= 0)
                return Translation._("Decrease freeboard or select a deeper depression");

            cancellationToken.ThrowIfCancellationRequested();

            var numberFormat = statsFormat.GetCompatibleNumberFormat();

            var table = new List<string[]>();

            void addStatsTableRow(params string[] row)
            {
                table.Add(row);
            }

            // The same row list serves both tables, so it is cleared after each one is written.
            void emitStatsTable()
            {
                stats.AppendTable(table, statsFormat);
                table.Clear();
            }

            // Calculates depth as a fraction of the usable height and formats depth, volume and
            // area with the number format that suits the chosen stats format.
            void addSummaryTableLine(double fraction)
            {
                var calcDepthM = fraction * max;

                cancellationToken.ThrowIfCancellationRequested();

                var volumeM3 = PolyLineUtils.InterpolateForY(volumes, calcDepthM, out _);

                var areaM2 = PolyLineUtils.InterpolateForY(areas, calcDepthM, out _);

                var per = (100 * fraction).ToString("N0", numberFormat);

                var dpth = Units.FormatAsChosenWaterDepthUnits(fraction * max, "N2", numberFormat);
                var vol = Units.FormatAsChosenIrrigationUnits(volumeM3, "N2", numberFormat);
                var ar = Units.FormatAsChosenAreaUnits(areaM2, "N3", numberFormat);

                addStatsTableRow(per, dpth, vol, ar);
            }

            // The percentage column is the depth divided by the usable height, not a rounded
            // fraction, so detail rows can show values between the 10% marks.
            void addDetailedTableLine(double detailDepth)
            {
                var depthM = Units.Meters2ChosenWaterDepthUnits(detailDepth);

                var volume = Units.CubicMeters2ChosenIrrigationVolumeUnits(PolyLineUtils.InterpolateForY(volumes, detailDepth, out _));
                var area = Units.SquareMeters2ChosenAreaUnits(PolyLineUtils.InterpolateForY(areas, detailDepth, out _));

                addStatsTableRow((100 * detailDepth / max).ToString("N0", numberFormat), depthM.ToString("N2", numberFormat), volume.ToString("N2", numberFormat), area.ToString("N3", numberFormat));

            }

            // The next 10% mark still to be written. The detailed table starts at 100% through its
            // own row, so the first pending mark is 90%.
            var nextFraction = 0.9;

            // Writes any 10% marks above the given depth, then the depth itself rounded to the
            // shown precision. For example, with a usable height of 1.23 m shown in metres, depth
            // 1.1 gives fraction 0.89: the 90% row (1.107 m) comes first, nextFraction becomes
            // 0.8, then the 1.1 m row follows.
            void addDetailLinesToDepth(double detailDepth)
            {
                cancellationToken.ThrowIfCancellationRequested();

                //Round this to the current unit, since we can't display any better than this...
                var roundMeters = Units.ChosenWaterDepthUnits2Meters(Math.Round(Units.Meters2ChosenWaterDepthUnits(detailDepth), 1));

                var fraction = Math.Round(roundMeters / max, 2); //This will be something like 0.57 not 5.7/10.

                while (fraction < nextFraction) //Catch up with the prior low point.
                {
                    addDetailedTableLine(nextFraction * max);
                    // Rounding after each subtraction keeps the marks at exact tenths instead of
                    // drifting, such as 0.7000000001.
                    nextFraction = Math.Round(nextFraction - 0.1, 1);
                }

                // A depth that lands exactly on a mark has already been written by the loop, so it
                // is not written twice.
                if (fraction != nextFraction) //Place a sample here if this is the first on from the prior
                {
                    addDetailedTableLine(roundMeters);
                }
            }

            //Summary table: 

            addStatsTableRow("Depth %", "Depth", "Volume", "Area");

            addSummaryTableLine(1);
            addSummaryTableLine(0.75);
            addSummaryTableLine(0.5);
            addSummaryTableLine(0.25);

            emitStatsTable();

            stats.AppendLine();

            stats.AppendLine("Detailed breakdown");

            addStatsTableRow("Depth (%)", "Depth (" + Units.CurrentWaterDepthUnitAbbreviation() + ")", "Volume (" + Units.CurrentIrrigationVolumeUnitAbbreviation() + ")", "Area (" + Units.CurrentAreaUnitAbbreviation() + ")");

            // The step is 0.05 m, or a tenth of the usable height when that is smaller. For
            // example, 1.23 m gives a 0.05 m step.
            var increment = Math.Min(0.05, max / 10); // Depth of uppermost 1/10th or 5cm, whichever is smaller
            // Starting depth is the first step multiple at or above max minus one step. For max
            // 1.23 m, ceil(1.18 / 0.05) is 24, so the rows begin at 1.2 m.
            var floatingPointError = increment * Math.Ceiling((max - increment) / increment);

            addDetailedTableLine(max);

            // The loop stops just above zero; the 1% tolerance absorbs error from repeated
            // subtraction, so no near-zero row is written before the explicit 0 row.
            while (floatingPointError > 0.01 * increment)
            {
                addDetailLinesToDepth(floatingPointError);

                floatingPointError -= increment;
            }

            // With fraction 0, this writes every remaining 10% mark down to 10%, and nextFraction
            // then rounds to exactly 0, so no extra row is added.
            addDetailLinesToDepth(0);

            addDetailedTableLine(0);

            emitStatsTable();

            return stats.ToString();
        }

        #endregion Methods to support the actual display and analysis

        #region Overrides

        /// <summary>
        /// Only requests a throttled recalculation; the cached surface is kept.
        /// </summary>
        public override void Update() => _updateThrottler.Kick();
        public void Update(bool surfacesChanged)
        {
            if (surfacesChanged)
            {
                // Clearing the cache makes recalculateDepressions reload and, if needed, combine
                // the active surfaces.
                _sourceRasterStore = null;
            }
            Update();
        }


        /// <summary>
        /// Removes the map layers this editor draws. createDepressions2 calls it before adding a
        /// new raster, so recalculation also removes the depression selection outline.
        /// </summary>
        public override void Clear()
        {
            MapControl?.DeleteRasterLayer(DEPRESSIONS_LAYER_NAME);
            MapControl?.DeleteSelectionLayer();
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // The base handler runs first, then the depression-specific reactions below.
            base.OnLayerPropertyChanged(sender, args);
            switch (args.PropertyName)
            {
                case nameof(DepressionsData.FilterDepressions):
                case nameof(DepressionsData.MinDepressionsDepth):
                    // These settings change which cells count as depressions, so the raster is
                    // recomputed.
                    Update();
                    break;
                case nameof(LayerVariables.Opacity):
                    // Layer opacity is stored as 0 to 100, but the map expects 0 to 1.
                    MapControl?.SetLayerOpacity(DEPRESSIONS_LAYER_NAME, _data.Opacity / 100.0);
                    break;
            }
        }

        public override Window CreateControlWindow()
        {
            // The window shares the same DepressionsData instance, so its edits reach this editor
            // through change notifications.
            return new WindowDepressions { Data = Layer as DepressionsData, Owner = ParentWindow };
        }

        /// <summary>
        /// Some code doesn't handle any kind of grid coords existing with a value of null: it thinks that a cheap check
        /// to see if a region is completely null is if a sample value is null.  Previously, we'd left prospective depression
        /// values at 0. So I've left that intact for now, provided the comment here.
        /// </summary>
        private void createDepressions2(MapLib.RasterStoreFast rasterStoreSurface, bool calculateDepressionsAsNegative, bool calculateNonDepressionsAsZero, bool limitDepressions, double minDepth, CancellationToken cancellationToken)
        {
            // Priority flood fill: cells are taken lowest first from a SortedDictionary keyed by
            // elevation. Each cell gets the current spill level, and higher neighbours are queued
            // at their own height. After the fill, filledOrDepth holds the water level each cell
            // would reach before overflowing.
            var gridSurface = rasterStoreSurface.Grid;
            var surfaceWidthInCells = rasterStoreSurface.ColumnCount;
            var surfaceHeightInCells = rasterStoreSurface.RowCount;
            var surfaceNullValue = rasterStoreSurface.NullValue;

            // Every cell starts as the null value; unreached cells stay null in the result.
            var filledOrDepth = GridHelpers.InitializeGridWithValue(surfaceWidthInCells, surfaceHeightInCells, surfaceNullValue);

            cancellationToken.ThrowIfCancellationRequested();

            var progress = 0;

            // Cells are marked visited when they are queued, not when processed, so each cell
            // enters the queues at most once. The offset is y * width + x.
            var visitedCells = new BitArray(surfaceWidthInCells * surfaceHeightInCells);
            var floodFillStack = new SortedDictionary<double, Queue<PoInt>>();

            //Load the flood fill stack with all of the edge points.
            //Have to do these as special cases, since our magic n*n grid algorithm will access prohibited spaces
            for (int x = 0; x < surfaceWidthInCells; x++)
            {
                for (int y = 0; y < surfaceHeightInCells; y++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var val = gridSurface[x, y];
                    // Non-null cells on the grid border are seeds, because water can drain off the
                    // grid there.
                    if (x == 0 || y == 0 || x == surfaceWidthInCells - 1 || y == surfaceHeightInCells - 1)
                    {
                        //this is an edge case - exclude null values, include everything else.
                        if (val != (double)surfaceNullValue)
                        {
                            sdInsert(floodFillStack, val, new PoInt(x, y));
                            visitedCells[y * surfaceWidthInCells + x] = true;
                            continue;
                        }
                    }

                    // Null cells are marked visited so the fill never crosses them.
                    if (val == (double)surfaceNullValue)
                    {
                        visitedCells[y * surfaceWidthInCells + x] = true;
                    }
                    else if (GridHelpers.GridTouchesANullValueCell(gridSurface, surfaceWidthInCells, surfaceHeightInCells, x, y, (double)surfaceNullValue))
                    {
                        //Middle of the river bed case.
                        sdInsert(floodFillStack, val, new PoInt(x, y));
                        visitedCells[y * surfaceWidthInCells + x] = true;
                    }
                }

                if (((100 * x) / surfaceWidthInCells) > progress)
                {
                    progress = ((100 * x) / surfaceWidthInCells);
                }
            }

            progress = 0;

            int visitsCount = 0;
            int visitsCountNext = floodFillStack.Count;

            //Process the flood fill stack, in merged ascending order.
            while (floodFillStack.Count > 0)
            {
                // Keys only grow during the fill, because new keys come from neighbours higher
                // than the current level, so taking the smallest key processes levels in order.
                var key = floodFillStack.Keys.First();
                var currentList = floodFillStack[key];
                floodFillStack.Remove(key);

                while (currentList.Count > 0)
                {
                    var currentGridLocation = currentList.Dequeue();
                    // The cell's water level is the spill level of the queue it came from, which
                    // is at least its own elevation.
                    filledOrDepth[currentGridLocation.X, currentGridLocation.Y] = key;
                    cancellationToken.ThrowIfCancellationRequested();

                    for (int dx = -1; dx <= 1; dx++)
                    {
                        var sampleLoc = new PoInt(currentGridLocation.X + dx, currentGridLocation.Y);
                        // Columns outside the grid are skipped before the row loop, so no
                        // neighbour is read off the grid.
                        if (sampleLoc.X < 0 || sampleLoc.X >= surfaceWidthInCells)
                        {
                            continue;
                        }

                        for (int dy = -1; dy <= 1; dy++)
                        {
                            sampleLoc.Y = currentGridLocation.Y + dy;

                            var sampleLocOffset = sampleLoc.Y * surfaceWidthInCells + sampleLoc.X;
                            if (sampleLoc.Y < 0 || sampleLoc.Y >= surfaceHeightInCells)
                            {
                                continue;
                            }

                            if (dx == 0 && dy == 0)
                            {
                                //skip center, we're at it.
                                continue;
                            }

                            if (visitedCells[sampleLocOffset])
                            {
                                continue;
                            }

                            var evaluatedDepth = gridSurface[sampleLoc.X, sampleLoc.Y];

                            if (evaluatedDepth == (double)surfaceNullValue)
                            {
                                continue;
                            }

                            // A neighbour at or below the current level fills to this same level,
                            // so it joins the queue being drained now.
                            if (evaluatedDepth <= key)
                            {
                                //We're coming from higher ground down, and we're at land that's the same level or deeper
                                //than where we currently are. This is a prime candidate for checking next.
                                currentList.Enqueue(sampleLoc);
                            }
                            else
                            {
                                //We're coming from a shallower point: this isn't the next thing to check, but if we mark it
                                //as visited now, we won't get to it later when we're closer to where we need to look.
                                sdInsert(floodFillStack, evaluatedDepth, sampleLoc);
                            }
                            visitsCountNext++;

                            visitedCells[sampleLocOffset] = true;
                        }
                    }
                }

                if (((100 * visitsCount) / visitsCountNext) > progress)
                {
                    progress = ((100 * visitsCount) / visitsCountNext);
                }
                visitsCount++;
            }

            //reset the progress meter before we start the next part
            progress = 0;

            //Fix them all to x-surface, if they're greater
            var signInverter = calculateDepressionsAsNegative ? 1.0 : -1.0;

            //Allows us to get rid of the silly pools along the shore line due to gaps between depression horizons
            double minDiff = limitDepressions ? minDepth : 0;

            //Compute statistics: depression area, total volume, and maximum depth.
            double maxDepth = 0;
            var maxDepthLock = new object();

            ConcurrentBag<double> depthSums = new ConcurrentBag<double>();

            //Do this in parallel since we're processing pixel-per-pixel.
            try
            {
                // Each iteration writes only its own column x of filledOrDepth, so the grid needs
                // no locking. Sums go into a ConcurrentBag and the maximum is guarded by a lock.
                System.Threading.Tasks.Parallel.For(0, surfaceWidthInCells, (x) =>
                {
                    double colSum = 0;
                    double colMax = 0;
                    for (int y = 0; y < surfaceHeightInCells; y++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var val = filledOrDepth[x, y];
                        if (val != (double)surfaceNullValue)
                        {
                            if (val - gridSurface[x, y] <= minDiff) //Reject things which are shallower than MinDiff.
                            {
                                // With the false flag passed in, rejected cells become the null
                                // value, so the raster holds only depressions.
                                filledOrDepth[x, y] = calculateNonDepressionsAsZero ? 0 : surfaceNullValue;
                            }
                            else
                            {
                                var newval = signInverter * (gridSurface[x, y] - val);
                                filledOrDepth[x, y] = newval;
                                var magnitude = Math.Abs(newval);
                                colSum += magnitude;
                                if (magnitude > colMax)
                                {
                                    colMax = magnitude;
                                }
                            }
                        }
                    }

                    depthSums.Add(colSum);

                    lock (maxDepthLock)
                    {
                        if (colMax > maxDepth)
                        {
                            maxDepth = colMax;
                        }
                    }

                    if (((100 * x) / surfaceWidthInCells) > progress)
                    {
                        progress = ((100 * x) / surfaceWidthInCells);
                    }
                });
            }
            catch(AggregateException ae) when (ae.InnerException is OperationCanceledException oce) // propagate a cancellation properly so the UI knows what's going on.
            {
                throw oce;
            }

            // The depth raster uses the source's georeferencing and null value, so its grid cells
            // match the source surface.
            var result = new RasterStoreFast(RasterDataTypes.Depressions, "Depressions")
            {
                UTMNS = rasterStoreSurface.UTMNS,
                UTMZone = rasterStoreSurface.UTMZone,
                ContinuousColorTable = ColorTablesLib.DefaultWaterDepthContinuousColorTable(), //Same color table used for dynamic alerting.
                Envelope = rasterStoreSurface.Envelope,
                NullValue = surfaceNullValue,
                Grid = filledOrDepth
            };

            // Area is the count reported by ZStatistics times the cell area; volume is the sum of
            // depth magnitudes times the cell area.
            _data.DepressionAreaM2 = result.ZStatistics.Count * result.CellArea;
            _data.DepressionVolumeM3 = depthSums.DefaultIfEmpty(0).Sum() * result.CellArea;
            _data.MaxDepthEncountered = maxDepth;

            _data.ResultBitmap = result.CreateBitmapUsingContinuousColors(true);
            _data.ResultRasterStore = result;

            // Map layers are changed on the UI thread, and the old layer is cleared before the new
            // bitmap is added and given the layer's opacity.
            DispatcherHelper.RunOnUI(() =>
            {
                //show picture of depressions in main window
                Clear();
                MapControl?.AddRasterData(
                    DEPRESSIONS_LAYER_NAME,
                    _data.ResultRasterStore.Envelope,
                    _data.ResultBitmap);
                MapControl?.SetLayerOpacity(DEPRESSIONS_LAYER_NAME, _data.Opacity / 100.0);
            });
        }

        protected override void MapControl_MouseDownEvent(object sender, Mapper.MapControl.OnMouseUpOrDownEventArgs e)
        {
            // Clicks are ignored unless the editor is in an edit mode and only the left button is
            // pressed.
            if (EditMode == OverlayEditMode.None || !MouseHelpers.IsOnlyLeftPressed) return;

            _data.ChosenDepression.SearchFromUtm = e.location_Real;
            // The depression is marked unpopulated before the throttled sampler runs, so old
            // results are not treated as current.
            _data.ChosenDepression.IsPopulated = false;

            _samplerThrottler.Kick();
        }
        internal void ClearDepressionPicker()
        {
            MapControl?.DeleteDraggablePointsLayers(MapperLayerNameNodes);
        }

        /// <summary>
        /// Stops the recalculation and sampling workers, saves cached settings, removes the picker
        /// layers and hides the busy indicator.
        /// </summary>
        public void OnClosing()
        {
            _updateThrottler.Cancel();
            _samplerThrottler.Cancel();
            CacheUtil.SaveCachableValues(_data);
            ClearDepressionPicker();
            Layer.BusyStatus.ShowBusyIndicator = false;
        }

        internal void ConvertDepressionSelectionToPolygon()
        {
            //Grab the top-level grid from the results, and the mask.
            var store = _data.ResultRasterStore;
            // The freeboard-trimmed mask is used when one exists; otherwise the full depression
            // mask. Both are set only after a depression has been sampled.
            var mask = _data.ChosenDepression.FreeboardMask ?? _data.ChosenDepression.Mask;

            var newPolygon = new PolygonOverlay(
                GridHelpers.GetBoundariesFromMask(
                    mask,
                    store.Envelope,
                    store.ColumnCount,
                    store.RowCount,
                    store.CellWidth))
            {
                DisplayName = "Depression with " + Units.FormatAsChosenWaterDepthUnits(_data.FreeboardM, "N2") + " freeboard",
                ShowAngles = false,
                ShowDistances = false,
                IsTemporaryLayer = false,
                IsActive = true,
                IsSelected = true,
                FillMode = PolygonFillMode.Solid,
                FillColor = Color.FromArgb(127, 240, 248, 255),    //this is AliceBlue
                LineColor = Colors.LightBlue
            };

            // Adding the polygon to the project overlays keeps it as a permanent layer that does
            // not depend on this editor.
            _data.ProjVars.OverlayLayers.Add(newPolygon);
        }

        /// <summary>
        /// Creates a queue for a new elevation the first time it is seen, so cells at equal
        /// elevation share one key and are processed in the order they were added.
        /// </summary>
        private void sdInsert(SortedDictionary<double, Queue<PoInt>> sd, double key, PoInt point)
        {
            if (!sd.ContainsKey(key))
            {
                sd.Add(key, new Queue<PoInt>());
            }

            sd[key].Enqueue(point);
        }

        #endregion Overrides
    }
}
