/*
 * Works out the hauls that move cut to fill for the shown design surfaces over the shown original
 * surfaces, and draws the result as a temporary raster layer. UpdateAsync reads its settings from
 * HaulsData and runs the difference grid, the trip estimate and CreateHaulMap on a worker thread.
 * Back on the calling context, it fills the data's bins, statistics, raster store and bitmap, then
 * adds the bitmap to the map under HAULS_LAYER_NAME. The window calls OnClosing before it closes
 * so that a result landing afterwards is dropped, and Clear removes the temporary layer.
 */
using CommonLib;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using MapLib;
using Mapper;
using SurfaceLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace ControlOverlays.HaulsTool
{
    /// <summary>
    /// Estimates the hauls that move the cut of the shown design surfaces (design minus the shown
    /// original surfaces) to their fill, and shows the haul map on the map as a temporary raster
    /// layer.
    /// </summary>
    public class HaulsEditor : OverlayEditor
    {
        /// <summary>
        /// Fixed mapper layer name: UpdateAsync deletes the layer through Clear before each run and
        /// adds it again with the new result, and opacity changes address the same name.
        /// </summary>
        public const string HAULS_LAYER_NAME = "Haul Map Layer (Temporary)";

        /// <summary>
        /// Set by the window while it closes, so a result that comes in late is not drawn.
        /// </summary>
        private volatile bool _isClosing;

        public HaulsEditor(MapControl mapper, HaulsData layer)
            : base(mapper, layer)
        {
        }

        private HaulsData _data => Layer as HaulsData;

        public override void Update()
        {
            // Fire-and-forget: the task is discarded and callers return at once, while UpdateAsync
            // catches exceptions from the background work itself.
            _ = UpdateAsync();
        }

        public async Task UpdateAsync()
        {
            // Reset at the start of each run, because a run after an earlier OnClosing would
            // otherwise never draw.
            _isClosing = false;
            var data = _data;
            // The old map layer and results are dropped before the checks, so a run that stops
            // early leaves nothing stale on the map or in the window.
            Clear();
            data.ResultRasterStore = null;
            data.ResultBitmap = null;
            data.DistanceBins = new List<DistanceBin>();
            data.Statistics = null;

            var designs = data.GetActiveSurfaces(SurfaceType.DesignSurface);
            var originals = data.GetActiveSurfaces(SurfaceType.OriginalSurface);
            // Both kinds are needed, since the difference layer is design minus original.
            if (designs.Count == 0 || originals.Count == 0)
            {
                MessageBoxHelper.ShowNonblocking("Please show a design surface and the original surface it was designed on.", "Hauls");
                return;
            }

            // Settings are copied before the worker starts, so edits made while it runs don't
            // change this run; Apply starts a new run that uses them.
            var compactionRatio = data.CompactionRatio;
            var aggregation = data.Aggregation;
            // CanApply stays false while the worker runs and is set back after the busy scope
            // ends, whether the work returned or threw.
            data.CanApply = false;
            (List<HaulTrip> trips, RasterStoreFast haulMap, double totalCut) result = default;
            using (data.BusyStatus.Start("Estimating hauls"))
            {
                try
                {
                    result = await Task.Run(() =>
                    {
                        // A null difference makes the worker return default, which leaves
                        // result.trips null for the check below.
                        var difference = ElevationLayerVariables.CreateDifferenceLayer(designs, originals, out _);
                        if (difference == null)
                            return default;
                        var differences = difference.GridLayer.ToRasterStore("Cut/fill");
                        var trips = Haul.EstimateJJHauls(differences, null, compactionRatio, out var totalCut);
                        // The haul map takes the difference grid's envelope, null value and UTM
                        // zone, so its cells line up with the cut/fill cells.
                        var haulMap = new RasterStoreFast(RasterDataTypes.DOUBLE, "Haul map")
                        {
                            Envelope = differences.Envelope,
                            NullValue = differences.NullValue,
                            UTMZone = differences.UTMZone,
                            UTMNS = differences.UTMNS,
                        };
                        haulMap.SetGrid(CreateHaulMap(trips, differences.Envelope, differences.ColumnCount, differences.RowCount, differences.NullValue, aggregation));
                        haulMap.ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable();
                        return (trips, haulMap, totalCut);
                    });
                }
                catch (Exception e)
                {
                    // The exception is only reported, and result stays default, so the code below
                    // takes the null-trips branch.
                    Telemetry.TrackException(e);
                }
            }
            data.CanApply = true;

            // If the window closed while the worker ran, drawing now would add the layer after the
            // window's Clear has already run.
            if (_isClosing)
                return;
            if (result.trips == null)
            {
                MessageBoxHelper.ShowNonblocking("The design surfaces do not overlap the original surfaces.", "Hauls");
                return;
            }

            // Bins are built here on the calling context, and the statistics text uses the same
            // trips and bins.
            data.DistanceBins = Haul.AggregateTrips(result.trips);
            data.Statistics = FormatStatistics(result.trips, data.DistanceBins, result.totalCut);
            data.ResultRasterStore = result.haulMap;
            data.ResultBitmap = result.haulMap.CreateBitmapUsingContinuousColors(useHillShade: false);
            MapControl.AddRasterData(HAULS_LAYER_NAME, result.haulMap.Envelope, data.ResultBitmap);
            // Opacity is stored as 0 to 100 and the map takes 0 to 1, so 75 becomes 0.75.
            MapControl.SetLayerOpacity(HAULS_LAYER_NAME, data.Opacity / 100.0);
        }

        /// <summary>
        /// A grid over the envelope (indexed [column, row], row 0 at the top) of the trips whose
        /// straight path crosses each cell: their summed volume, their largest volume or their
        /// number, as the aggregation says. Cells no trip crosses are null.
        /// </summary>
        public static double[,] CreateHaulMap(IEnumerable<HaulTrip> trips, Rect envelope, int columns, int rows, double nullValue, HaulAggregation aggregation)
        {
            // grid holds the aggregated values, and crossed marks the cells any trip touched, so a
            // value of 0 can be told apart from an empty cell.
            var grid = new double[columns, rows];
            var crossed = new bool[columns, rows];
            // With no columns or rows the cell size would divide by zero, so the empty grid is
            // returned as it is.
            if (columns == 0 || rows == 0)
                return grid;
            var cellWidth = envelope.Width / columns;
            var cellHeight = envelope.Height / rows;
            // Samples are taken every half of the smaller cell side along the path. Example: a 100
            // by 50 envelope in 10 by 10 cells gives 10 by 5 cells and a step of 2.5.
            var step = Math.Min(cellWidth, cellHeight) / 2;
            // Holds the cells hit by one trip, so that trip adds to a cell only once even when
            // several of its samples land there.
            var cells = new HashSet<(int col, int row)>();
            foreach (var trip in trips ?? Enumerable.Empty<HaulTrip>())
            {
                cells.Clear();
                var path = trip.UtmTo - trip.UtmFrom;
                // At least one interval, so a zero-length trip still samples its start. A trip of
                // length 20 with step 2.5 gives 8 intervals and 9 points, ends included.
                var samples = Math.Max(1, (int)Math.Ceiling(path.Length / step));
                for (var i = 0; i <= samples; i++)
                {
                    var p = trip.UtmFrom + path * ((double)i / samples);
                    var col = (int)Math.Floor((p.X - envelope.X) / cellWidth);
                    // Rows count down from envelope.Bottom (Y plus Height, the top edge for
                    // northings), so row 0 is the top; a point exactly on the lower or right edge
                    // gives row == rows or col == columns and fails the range check.
                    var row = (int)Math.Floor((envelope.Bottom - p.Y) / cellHeight);
                    if (col >= 0 && col < columns && row >= 0 && row < rows)
                        cells.Add((col, row));
                }
                // VolumeSum adds each trip's volume, VolumeMax keeps the largest starting from 0,
                // and PassCount adds one per trip.
                foreach (var (col, row) in cells)
                {
                    switch (aggregation)
                    {
                        case HaulAggregation.VolumeSum:
                            grid[col, row] += trip.Volume;
                            break;
                        case HaulAggregation.VolumeMax:
                            grid[col, row] = Math.Max(grid[col, row], trip.Volume);
                            break;
                        case HaulAggregation.PassCount:
                            grid[col, row]++;
                            break;
                    }
                    crossed[col, row] = true;
                }
            }
            // Cells no trip reached get nullValue, the same NullValue the haul map store is given.
            for (var col = 0; col < columns; col++)
                for (var row = 0; row < rows; row++)
                    if (!crossed[col, row])
                        grid[col, row] = nullValue;
            return grid;
        }

        /// <summary>
        /// The totals of the trips and a table of the distance bins, in the chosen units.
        /// </summary>
        public static string FormatStatistics(List<HaulTrip> trips, List<DistanceBin> bins, double totalCut)
        {
            // Volumes stay in cubic metres until formatting, where each one is converted to the
            // chosen unit and its abbreviation is appended.
            var volumeUnit = Units.CurrentSolidVolumeUnitAbbreviation();
            var sb = new StringBuilder();
            // Cut volume comes from the estimate's total and is reported separately from the
            // summed volume of the trips.
            sb.AppendLine($"Cut volume: {totalCut.CubicMeters2ChosenVolumeUnits():N1} {volumeUnit}");
            sb.AppendLine($"Hauled volume: {trips.Sum(t => t.Volume).CubicMeters2ChosenVolumeUnits():N1} {volumeUnit}");
            sb.AppendLine($"Trips: {trips.Count}");
            sb.AppendLine($"Average haul distance: {Haul.AverageDistancePerCubicMeter(trips).FormatAsChosenLengthUnits("N1")}");
            sb.AppendLine();
            // Tab-separated table with one row per bin: the distance range, the total volume and
            // the average distance.
            sb.AppendLine("Distance\tVolume\tAverage distance");
            foreach (var bin in bins)
            {
                sb.AppendLine($"{bin.DistanceLow.FormatAsChosenLengthUnits("N0")} - {bin.DistanceHigh.FormatAsChosenLengthUnits("N0")}\t" +
                    $"{bin.TotalVolume.CubicMeters2ChosenVolumeUnits():N1} {volumeUnit}\t{bin.DistanceAverage.FormatAsChosenLengthUnits("N1")}");
            }
            return sb.ToString();
        }

        public override void Clear()
        {
            MapControl.DeleteRasterLayer(HAULS_LAYER_NAME);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            // Opacity changes go straight to the existing layer without recomputing the hauls.
            if (args.PropertyName == nameof(LayerVariables.Opacity))
                MapControl.SetLayerOpacity(HAULS_LAYER_NAME, _data.Opacity / 100.0);
        }

        public override Window CreateControlWindow()
        {
            // The window binds to the HaulsData layer and reaches this editor through its Editor
            // property.
            return new WindowHauls()
            {
                DataContext = Layer,
                Owner = ParentWindow
            };
        }

        public void OnClosing()
        {
            // Only sets the flag; UpdateAsync reads it after its await and skips drawing.
            _isClosing = true;
        }
    }
}
