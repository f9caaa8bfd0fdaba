/*
 * Computes, on a background task, a copy of the first active surface (or of all active surfaces
 * combined) with every cell nulled except those under the wheels along the shown AB lines, then
 * adds it to the map under WHEEL_TRACKS_LAYER_NAME. Update starts UpdateAsync without awaiting it.
 * UpdateAsync clears the previous layer and result, checks its inputs and masks the grid with
 * MaskToWheelTracks. Unless OnClosing was called meanwhile, it then stores the result in
 * ResultRasterStore and draws it. Clear and opacity changes act on the same layer name.
 */
using CommonLib;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using Mapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ControlWheelTracks
{
    /// <summary>
    /// Works out the wheel tracks of the shown AB lines on the top active surface and shows them on
    /// the map as a temporary raster layer.
    /// </summary>
    public class WheelTracksEditor : OverlayEditor
    {
        /// <summary>
        /// Every add, delete and opacity call uses this name, so Clear removes what UpdateAsync
        /// added.
        /// </summary>
        public const string WHEEL_TRACKS_LAYER_NAME = "Wheel Tracks Layer (Temporary)";

        /// <summary>
        /// Set by the window while it closes, so a result that comes in late is not drawn.
        /// </summary>
        private volatile bool _isClosing;

        public WheelTracksEditor(MapControl mapper, WheelTracksData layer)
            : base(mapper, layer)
        {
        }

        private WheelTracksData _data => Layer as WheelTracksData;

        public override void Update()
        {
            _ = UpdateAsync();
        }

        public async Task UpdateAsync()
        {
            // Reset so that a new run after OnClosing can draw again.
            _isClosing = false;
            var data = _data;
            Clear();
            data.ResultRasterStore = null;

            var surfaces = data.GetActiveRealSurfaces();
            // The lines of all shown guides are flattened into one list of point arrays.
            var lines = data.GetActiveABLines().SelectMany(guide => guide.GetLines()).ToList();
            if (surfaces.Count == 0 || lines.Count == 0)
            {
                MessageBoxHelper.ShowNonblocking("Please show a surface and the AB lines guide the wheels follow.", "Wheel tracks");
                return;
            }

            RasterStore tracks = null;
            using (data.BusyStatus.Start("Calculating wheel tracks"))
            {
                try
                {
                    tracks = await Task.Run(() =>
                    {
                        var surface = surfaces.Count > 1 ? ElevationLayerVariables.CombineSurfaces(surfaces) : surfaces[0];
                        var store = surface.GridLayer.ToRasterStore("Wheel tracks");
                        store.SetGrid(MaskToWheelTracks(store.GetGrid(), store.Envelope, store.NullValue, lines, data.TrackGauge, data.WheelWidth));
                        return store;
                    });
                }
                catch (Exception e)
                {
                    Telemetry.TrackException(e);
                }
            }

            // A failed run leaves tracks null, so nothing is drawn and ResultRasterStore stays
            // null.
            if (_isClosing || tracks == null)
                return;

            data.ResultRasterStore = tracks;
            MapControl.AddRasterData(WHEEL_TRACKS_LAYER_NAME, tracks.Envelope, tracks.CreateBitmapUsingContinuousColors(useHillShade: false));
            // Opacity is a percentage; 75 becomes 0.75.
            MapControl.SetLayerOpacity(WHEEL_TRACKS_LAYER_NAME, data.Opacity / 100.0);
        }

        /// <summary>
        /// A copy of the grid (indexed [column, row], row 0 at the top of the envelope) that keeps
        /// only the cells whose centre lies under a wheel: within half the wheel width of a path
        /// half the track gauge to the left or right of one of the lines. All other cells are null.
        /// </summary>
        public static double[,] MaskToWheelTracks(double[,] grid, Rect envelope, double nullValue, IEnumerable<Point[]> lines, double trackGauge, double wheelWidth)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var result = new double[columns, rows];
            // Every cell starts null; only cells under a wheel are copied over later.
            for (var col = 0; col < columns; col++)
                for (var row = 0; row < rows; row++)
                    result[col, row] = nullValue;
            // This return also keeps the cell size divisions below from dividing by zero.
            if (columns == 0 || rows == 0)
                return result;

            var cellWidth = envelope.Width / columns;
            var cellHeight = envelope.Height / rows;
            var halfWidth = wheelWidth / 2;
            foreach (var line in lines)
            {
                for (var i = 0; i + 1 < line.Length; i++)
                {
                    var along = line[i + 1] - line[i];
                    // A segment with coincident ends has no direction; normalising it would give
                    // NaN, so it is skipped.
                    if (along.Length == 0)
                        continue;
                    along.Normalize();
                    // Turns the unit direction 90 degrees and scales it to half the gauge, giving
                    // the offset to one wheel; its negation gives the other. A segment from (2,5)
                    // to (8,5) with gauge 3 gives wheel paths at y 6.5 and 3.5.
                    var side = new Vector(-along.Y, along.X) * (trackGauge / 2);
                    foreach (var offset in new[] { side, -side })
                    {
                        var a = line[i] + offset;
                        var b = line[i + 1] + offset;
                        // Limits the scan to the cells of the offset segment's bounding box, grown
                        // by half the wheel width and clamped to the grid.
                        var firstCol = Math.Max(0, (int)Math.Floor((Math.Min(a.X, b.X) - halfWidth - envelope.X) / cellWidth));
                        var lastCol = Math.Min(columns - 1, (int)Math.Floor((Math.Max(a.X, b.X) + halfWidth - envelope.X) / cellWidth));
                        // Rows count down from envelope.Bottom, so the larger Y gives the first
                        // row. With a 10 by 10 m envelope at the origin, 1 m cells, the path at y
                        // 6.5 and width 0.6, firstRow is floor(3.2) = 3 and lastRow is floor(3.8)
                        // = 3.
                        var firstRow = Math.Max(0, (int)Math.Floor((envelope.Bottom - Math.Max(a.Y, b.Y) - halfWidth) / cellHeight));
                        var lastRow = Math.Min(rows - 1, (int)Math.Floor((envelope.Bottom - Math.Min(a.Y, b.Y) + halfWidth) / cellHeight));
                        for (var col = firstCol; col <= lastCol; col++)
                        {
                            for (var row = firstRow; row <= lastRow; row++)
                            {
                                var centre = new Point(envelope.X + (col + 0.5) * cellWidth, envelope.Bottom - (row + 0.5) * cellHeight);
                                // Copies the source value; cells under several paths are simply
                                // written again with the same value.
                                if (PolyLineUtils.DistanceOfPointToLine(a, b, centre, true) <= halfWidth)
                                    result[col, row] = grid[col, row];
                            }
                        }
                    }
                }
            }
            return result;
        }

        public override void Clear()
        {
            MapControl.DeleteRasterLayer(WHEEL_TRACKS_LAYER_NAME);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            if (args.PropertyName == nameof(LayerVariables.Opacity))
                MapControl.SetLayerOpacity(WHEEL_TRACKS_LAYER_NAME, _data.Opacity / 100.0);
        }

        public override Window CreateControlWindow()
        {
            return new WindowWheelTracks()
            {
                DataContext = Layer,
                Owner = ParentWindow
            };
        }

        public void OnClosing()
        {
            _isClosing = true;
        }
    }
}
