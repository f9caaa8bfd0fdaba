using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using CommonLib.HelperCode;
using MapLib;

namespace ControlOverlays.ContoursTool.ContourModels
{
    /// <summary>
    /// Balances the dirt of banks along their lines: the design's changes near each line are
    /// split into stretches no longer than the line's allowed carrying distance, and each
    /// stretch is raised or lowered as a whole until its cut is the cut/fill ratio times its
    /// fill, so no dirt has to travel further than that.
    /// </summary>
    public static class LongitudinalBalance
    {
        public static RasterStoreFast Design(
            IEnumerable<(IEnumerable<Point> linePoints, double? maxAllowableDistance)> lines,
            RasterStoreFast source,
            RasterStoreFast design,
            double cutFillRatio,
            ProgressChangedEventHandler progress = null,
            CancellationToken cancellationToken = default)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            var result = (design ?? source).Clone();
            if (design == null)
                return result;
            var sourceGrid = source.Grid;
            var grid = result.Grid;
            double nullValue = result.NullValue;
            int columns = result.ColumnCount, rows = result.RowCount;

            // Every changed cell goes to the stretch of the nearest line.
            var lineList = lines.Select(l => (points: l.linePoints.ToList(), l.maxAllowableDistance)).Where(l => l.points.Count >= 2).ToList();
            var stretches = new Dictionary<(int line, int stretch), List<(int x, int y)>>();
            for (int x = 0; x < columns; x++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Invoke(null, new ProgressChangedEventArgs(50 * x / Math.Max(1, columns), null));
                for (int y = 0; y < rows; y++)
                {
                    double before = sourceGrid[x, y], after = grid[x, y];
                    if (before == nullValue || after == nullValue || before == after)
                        continue;
                    var cell = result.GridPoint2UTM(x, y);
                    int nearest = -1;
                    double best = double.MaxValue, along = 0;
                    for (int i = 0; i < lineList.Count; i++)
                    {
                        var place = lineList[i].points.GetLineCoordinates(cell);
                        if (Math.Abs(place.Y) < best)
                        {
                            best = Math.Abs(place.Y);
                            nearest = i;
                            along = place.X;
                        }
                    }
                    if (nearest < 0)
                        continue;
                    double reach = lineList[nearest].maxAllowableDistance ?? double.MaxValue;
                    int stretch = reach > 0 && reach < double.MaxValue ? (int)Math.Floor(Math.Max(0, along) / reach) : 0;
                    if (!stretches.TryGetValue((nearest, stretch), out var cells))
                        stretches[(nearest, stretch)] = cells = new List<(int, int)>();
                    cells.Add((x, y));
                }
            }

            int done = 0;
            foreach (var cells in stretches.Values)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Invoke(null, new ProgressChangedEventArgs(50 + 50 * done++ / Math.Max(1, stretches.Count), null));
                double shift = balancingShift(sourceGrid, grid, cells, cutFillRatio);
                foreach (var (x, y) in cells)
                    grid[x, y] += shift;
            }
            result.Grid = grid;
            return result;
        }

        /// <summary>
        /// The rise of the cells for which their cut = ratio · fill, by bisection.
        /// </summary>
        private static double balancingShift(double[,] source, double[,] design, List<(int x, int y)> cells, double ratio)
        {
            double span = cells.Max(c => Math.Abs(design[c.x, c.y] - source[c.x, c.y])) + 1;
            double low = -span, high = span;
            for (int i = 0; i < 50 && high - low > 1e-5; i++)
            {
                double shift = (low + high) / 2;
                double cut = 0, fill = 0;
                foreach (var (x, y) in cells)
                {
                    double change = design[x, y] + shift - source[x, y];
                    if (change < 0) cut -= change; else fill += change;
                }
                // Raising the design lowers the cut and adds fill.
                if (cut - ratio * fill > 0)
                    low = shift;
                else
                    high = shift;
            }
            return (low + high) / 2;
        }
    }
}
