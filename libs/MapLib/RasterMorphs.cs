using CommonLib.HelperCode;
using Shapes2DHelper;
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;

namespace MapLib
{
    /// <summary>
    /// Conversions between UTM and grid cells, sampling, and changes of a raster's extent.
    /// </summary>
    public static class RasterMorphs
    {
        /// <summary>
        /// The cell holding a UTM point, without bounds checks: a point outside the envelope gives
        /// a cell outside the grid.
        /// </summary>
        public static Point<int> UTM2GridPoint_Obsolete(this RasterStore raster, Point utm)
        {
            var envelope = raster.Envelope;
            int x = (int)Math.Floor((utm.X - envelope.X) / raster.CellWidth);
            int y = (int)Math.Floor((envelope.Y + envelope.Height - utm.Y) / raster.CellHeight);
            return new Point<int>(x, y);
        }

        /// <summary>
        /// The UTM centre of a cell.
        /// </summary>
        public static Point GridPoint2UTM(this RasterStore raster, int x, int y)
        {
            var envelope = raster.Envelope;
            return new Point(envelope.X + (x + 0.5) * raster.CellWidth, envelope.Y + envelope.Height - (y + 0.5) * raster.CellHeight);
        }

        public static Point GridPoint2UTM(this RasterStore raster, Point<int> gridPoint)
        {
            return GridPoint2UTM(raster, gridPoint.X, gridPoint.Y);
        }

        /// <summary>
        /// Bilinear value between the four cell centres around a UTM point, weighting only the
        /// non-null ones. NullValue when the point is outside the grid or its own cell is null.
        /// </summary>
        public static double GetRasterValueClosestQuad(this RasterStore raster, Point utm)
        {
            var grid = raster.GetGrid();
            double nullValue = raster.NullValue;
            if (grid == null)
                return nullValue;
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            var envelope = raster.Envelope;
            double fx = (utm.X - envelope.X) / raster.CellWidth;
            double fy = (envelope.Y + envelope.Height - utm.Y) / raster.CellHeight;
            int cellX = (int)Math.Floor(fx);
            int cellY = (int)Math.Floor(fy);
            if (double.IsNaN(fx) || double.IsNaN(fy) || cellX < 0 || cellY < 0 || cellX >= columns || cellY >= rows || grid[cellX, cellY] == nullValue)
                return nullValue;

            // Position relative to the cell centres.
            fx -= 0.5;
            fy -= 0.5;
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            double tx = fx - x0;
            double ty = fy - y0;
            double sum = 0, weights = 0;
            for (int i = 0; i <= 1; i++)
            {
                for (int j = 0; j <= 1; j++)
                {
                    int x = Math.Max(0, Math.Min(columns - 1, x0 + i));
                    int y = Math.Max(0, Math.Min(rows - 1, y0 + j));
                    double value = grid[x, y];
                    if (value == nullValue)
                        continue;
                    double weight = (i == 0 ? 1 - tx : tx) * (j == 0 ? 1 - ty : ty);
                    sum += weight * value;
                    weights += weight;
                }
            }
            // The own cell is not null, so when all weight sits on null cells its value is used.
            return weights > 0 ? sum / weights : grid[cellX, cellY];
        }

        /// <summary>
        /// GetRasterValueClosestQuad at (x, y). With clampToEdge a point outside the grid is first
        /// moved to the nearest point on its edge; without, NullValue is returned there.
        /// </summary>
        public static double GetRasterValueClosestQuad(this RasterStore raster, double x, double y, bool clampToEdge)
        {
            if (clampToEdge && raster.GetGrid() != null)
            {
                var envelope = raster.Envelope;
                // Kept just inside the east and south edges, which belong to no cell.
                x = Math.Max(envelope.Left, Math.Min(envelope.Right - raster.CellWidth * 1e-9, x));
                y = Math.Max(envelope.Top + raster.CellHeight * 1e-9, Math.Min(envelope.Bottom, y));
            }

            return GetRasterValueClosestQuad(raster, new Point(x, y));
        }

        /// <summary>
        /// The value of the raster cell holding the UTM point (NullValue for an empty cell); null
        /// outside the grid.
        /// </summary>
        public static double? GetRasterValue(this RasterStore raster, Point utm)
        {
            var grid = raster.GetGrid();
            if (grid == null)
                return null;
            var envelope = raster.Envelope;
            int column = (int)Math.Floor((utm.X - envelope.X) / raster.CellWidth);
            int row = (int)Math.Floor((envelope.Y + envelope.Height - utm.Y) / raster.CellHeight);
            if (column < 0 || row < 0 || column >= grid.GetLength(0) || row >= grid.GetLength(1))
                return null;
            return grid[column, row];
        }

        /// <summary>
        /// A raster of type T over newEnvelope with the cell size of the source: the source's cells
        /// are copied to where they lie, every other cell is null.
        /// </summary>
        public static T GetPaddedSurface<T>(RasterStore raster, Rect newEnvelope) where T : RasterStore, new()
        {
            var source = raster.GetGrid();
            double cellWidth = raster.CellWidth;
            double cellHeight = raster.CellHeight;
            int columns = Math.Max(1, (int)Math.Round(newEnvelope.Width / cellWidth));
            int rows = Math.Max(1, (int)Math.Round(newEnvelope.Height / cellHeight));
            int columnOffset = (int)Math.Round((raster.Envelope.X - newEnvelope.X) / cellWidth);
            int rowOffset = (int)Math.Round((newEnvelope.Y + newEnvelope.Height - (raster.Envelope.Y + raster.Envelope.Height)) / cellHeight);

            var grid = GridHelpers.InitializeGridWithValue(columns, rows, raster.NullValue);
            for (int x = 0; x < raster.ColumnCount; x++)
            {
                int newX = x + columnOffset;
                if (newX < 0 || newX >= columns)
                    continue;
                for (int y = 0; y < raster.RowCount; y++)
                {
                    int newY = y + rowOffset;
                    if (newY >= 0 && newY < rows)
                        grid[newX, newY] = source[x, y];
                }
            }

            var result = new T();
            raster.CopyPropertiesTo(result);
            result.Envelope = newEnvelope;
            result.SetGrid(grid);
            return result;
        }

        /// <summary>
        /// Gives the raster a cut/fill ramp over its value range: values within zeroCutFillRange
        /// of zero are white, cut (below) runs from red to white, fill (above) from white to blue.
        /// Default is the only scheme.
        /// </summary>
        public static void SetContinuousColorTable(this RasterStore raster, LorvaLioCutFillColorSchemesV2 scheme, double zeroCutFillRange)
        {
            var statistics = raster.ZStatistics;
            double minimum = statistics?.Minimum ?? 0;
            double maximum = statistics?.Maximum ?? 0;
            if (double.IsNaN(minimum) || double.IsNaN(maximum))
                minimum = maximum = 0;
            double band = Math.Abs(zeroCutFillRange);
            var table = new ContinuousColorTables();
            int last = ContinuousColorTables.STEPS - 1;
            for (int i = 0; i <= last; i++)
            {
                double value = minimum + (maximum - minimum) * i / last;
                if (value < -band)
                {
                    // Deepest cut is full red.
                    double f = minimum < -band ? (value + band) / (minimum + band) : 1;
                    int fade = (int)Math.Round(255 * (1 - Math.Max(0, Math.Min(1, f))));
                    table.Set(i, 255, fade, fade);
                }
                else if (value > band)
                {
                    double f = maximum > band ? (value - band) / (maximum - band) : 1;
                    int fade = (int)Math.Round(255 * (1 - Math.Max(0, Math.Min(1, f))));
                    table.Set(i, fade, fade, 255);
                }
                else
                {
                    table.Set(i, 255, 255, 255);
                }
            }
            raster.ContinuousColorTable = table;
        }

        /// <summary>
        /// The UTM centre of a cell of a grid over the envelope.
        /// </summary>
        public static Point GridPoint2UTM(double[,] grid, Rect envelope, int column, int row)
        {
            double cellWidth = envelope.Width / grid.GetLength(0);
            double cellHeight = envelope.Height / grid.GetLength(1);
            return new Point(envelope.X + (column + 0.5) * cellWidth, envelope.Y + envelope.Height - (row + 0.5) * cellHeight);
        }

        /// <summary>
        /// The value of the cell holding the UTM point; nullValue outside the grid.
        /// </summary>
        public static double GetRasterValue(double[,] grid, Rect envelope, double nullValue, double x, double y)
        {
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            int column = (int)Math.Floor((x - envelope.X) / (envelope.Width / columns));
            int row = (int)Math.Floor((envelope.Y + envelope.Height - y) / (envelope.Height / rows));
            if (column < 0 || row < 0 || column >= columns || row >= rows)
                return nullValue;
            return grid[column, row];
        }

        /// <summary>
        /// Linear value on the triangle of cell centres around the UTM point: the four centres
        /// around it are split into two triangles along the diagonal and the one holding the point
        /// is used. Where one of its corners is null (or left out by includeCell, given column and
        /// row) the value of the cell holding the point is used. nullValue when that cell is
        /// outside the grid or null.
        /// </summary>
        public static double GetRasterValueClosestTriangle(double[,] grid, Rect envelope, double pixelSize, double nullValue, double x, double y, Func<int, int, bool> includeCell = null)
        {
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            double cellWidth = pixelSize > 0 ? pixelSize : envelope.Width / columns;
            double cellHeight = pixelSize > 0 ? pixelSize : envelope.Height / rows;
            double fx = (x - envelope.X) / cellWidth;
            double fy = (envelope.Y + envelope.Height - y) / cellHeight;
            int cellX = (int)Math.Floor(fx);
            int cellY = (int)Math.Floor(fy);
            if (double.IsNaN(fx) || double.IsNaN(fy) || cellX < 0 || cellY < 0 || cellX >= columns || cellY >= rows || grid[cellX, cellY] == nullValue)
                return nullValue;
            double own = grid[cellX, cellY];

            fx -= 0.5;
            fy -= 0.5;
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            double tx = fx - x0;
            double ty = fy - y0;
            double at(int i, int j)
            {
                int cx = Math.Max(0, Math.Min(columns - 1, x0 + i));
                int cy = Math.Max(0, Math.Min(rows - 1, y0 + j));
                if (includeCell != null && !includeCell(cx, cy))
                    return double.NaN;
                double v = grid[cx, cy];
                return v == nullValue ? double.NaN : v;
            }

            double z00 = at(0, 0), z11 = at(1, 1);
            double value;
            if (tx >= ty)
            {
                // Triangle (0,0), (1,0), (1,1).
                double z10 = at(1, 0);
                value = z00 + tx * (z10 - z00) + ty * (z11 - z10);
            }
            else
            {
                // Triangle (0,0), (0,1), (1,1).
                double z01 = at(0, 1);
                value = z00 + ty * (z01 - z00) + tx * (z11 - z01);
            }
            return double.IsNaN(value) ? own : value;
        }

        /// <summary>
        /// The outline, in UTM and clockwise as every boundary and region, of the largest patch of
        /// non-null cells (cells touching at a corner belong together), traced along the cell edges
        /// and then simplified with a tolerance of concavity tenths of a cell: the larger the
        /// concavity, the fewer the dents kept. Null when the raster holds no value.
        /// </summary>
        public static List<Point> GetGridHull(RasterStore raster, double concavity)
        {
            var grid = raster.GetGrid();
            if (grid == null)
                return null;
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            double nullValue = raster.NullValue;
            bool hasData(int x, int y) => x >= 0 && y >= 0 && x < columns && y < rows && grid[x, y] != nullValue;

            // Cell corners are numbered (column, row) from the north-west corner of cell (0, 0).
            // Each edge between a data cell and a non-data cell is directed so the data lies on
            // its left (north is up), which runs outer rings anticlockwise.
            var outgoing = new Dictionary<(int, int), List<(int, int)>>();
            void addEdge((int, int) from, (int, int) to)
            {
                if (!outgoing.TryGetValue(from, out var list))
                    outgoing[from] = list = new List<(int, int)>();
                list.Add(to);
            }
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    if (!hasData(x, y))
                        continue;
                    if (!hasData(x, y - 1))
                        addEdge((x + 1, y), (x, y));
                    if (!hasData(x - 1, y))
                        addEdge((x, y), (x, y + 1));
                    if (!hasData(x, y + 1))
                        addEdge((x, y + 1), (x + 1, y + 1));
                    if (!hasData(x + 1, y))
                        addEdge((x + 1, y + 1), (x + 1, y));
                }
            }
            if (outgoing.Count == 0)
                return null;

            List<(int, int)> best = null;
            double bestArea = 0;
            while (outgoing.Count > 0)
            {
                var start = outgoing.Keys.First();
                var ring = new List<(int, int)> { start };
                var current = start;
                (int dx, int dy) heading = (0, 0);
                while (true)
                {
                    var choices = outgoing[current];
                    // Where two rings touch at a corner, the rightmost turn keeps cells that touch
                    // diagonally in one ring.
                    var next = choices.Count == 1 ? choices[0] : choices.OrderBy(c => turn(heading, (c.Item1 - current.Item1, c.Item2 - current.Item2))).First();
                    choices.Remove(next);
                    if (choices.Count == 0)
                        outgoing.Remove(current);
                    heading = (next.Item1 - current.Item1, next.Item2 - current.Item2);
                    current = next;
                    if (current == start)
                        break;
                    ring.Add(current);
                }
                double area = 0;
                for (int i = 0; i < ring.Count; i++)
                {
                    var a = ring[i];
                    var b = ring[(i + 1) % ring.Count];
                    // Rows run southwards, so the sign is flipped to get the map's orientation.
                    area -= (double)a.Item1 * b.Item2 - (double)b.Item1 * a.Item2;
                }
                area /= 2;
                if (area > bestArea)
                {
                    bestArea = area;
                    best = ring;
                }
            }
            if (best == null)
                return null;

            double cellWidth = raster.CellWidth;
            double cellHeight = raster.CellHeight;
            double north = raster.Envelope.Y + raster.Envelope.Height;
            // Traced anticlockwise, so turned round.
            best.Reverse();
            var outline = best.Select(c => new Point(raster.Envelope.X + c.Item1 * cellWidth, north - c.Item2 * cellHeight)).ToList();
            return simplifyRing(outline, Math.Max(0, concavity) / 10 * cellWidth);
        }

        /// <summary>
        /// Ranks a step against the heading: 0 a right turn, 1 straight on, 2 a left turn, 3 back.
        /// </summary>
        private static int turn((int dx, int dy) heading, (int dx, int dy) step)
        {
            if (heading == (0, 0))
                return 1;
            // Rows run southwards, so a left turn on the map has a negative cross product here.
            int cross = heading.dx * step.dy - heading.dy * step.dx;
            int dot = heading.dx * step.dx + heading.dy * step.dy;
            return cross > 0 ? 0 : cross < 0 ? 2 : dot > 0 ? 1 : 3;
        }

        /// <summary>
        /// Drops points in line with their neighbours, then Douglas-Peucker with the tolerance
        /// (the ring is split at its first point and the point furthest from it).
        /// </summary>
        private static List<Point> simplifyRing(List<Point> ring, double tolerance)
        {
            var points = new List<Point>();
            for (int i = 0; i < ring.Count; i++)
            {
                var previous = ring[(i + ring.Count - 1) % ring.Count];
                var next = ring[(i + 1) % ring.Count];
                var a = ring[i] - previous;
                var b = next - ring[i];
                if (Math.Abs(Vector.CrossProduct(a, b)) > 1e-12)
                    points.Add(ring[i]);
            }
            if (points.Count < 4 || tolerance <= 0)
                return points;

            int far = 0;
            double farDistance = -1;
            for (int i = 1; i < points.Count; i++)
            {
                double d = (points[i] - points[0]).Length;
                if (d > farDistance)
                {
                    farDistance = d;
                    far = i;
                }
            }
            var first = LineSimplifier.DouglasPeuckerReduction(points.GetRange(0, far + 1), tolerance);
            var second = LineSimplifier.DouglasPeuckerReduction(points.GetRange(far, points.Count - far).Concat(new[] { points[0] }).ToList(), tolerance);
            first.RemoveAt(first.Count - 1);
            second.RemoveAt(second.Count - 1);
            first.AddRange(second);
            return first;
        }

        /// <summary>
        /// True when pixelSize is an accepted cell size (GridHelpers.GetNearestAcceptableGridCellSize)
        /// and the envelope's four sides lie on multiples of it.
        /// </summary>
        public static bool EnvelopeIsAcceptable(Rect envelope, double pixelSize)
        {
            return pixelSize == GridHelpers.GetNearestAcceptableGridCellSize(pixelSize)
                && GridHelpers.GetAcceptableEnvelopeBasedOnEnvelope(envelope, pixelSize) == envelope;
        }
    

        /// <summary>
        /// A raster over both rasters' extents, on the cells of the first (its extent widened to
        /// whole cells of it), whose cells are combine(value1, nullValue1, value2, nullValue2) of the
        /// two rasters' cells holding the cell's centre; a raster without a value there gives its
        /// null value. The result's null value is the second raster's.
        /// </summary>
        public static RasterStoreFast UnionRasters(RasterStore raster1, RasterStore raster2, Func<double, double, double, double, double> combine)
        {
            var envelope1 = raster1.Envelope;
            double cellWidth = raster1.CellWidth;
            double cellHeight = raster1.CellHeight;
            var extent = Rect.Union(envelope1, raster2.Envelope);
            double west = envelope1.X + Math.Floor((extent.Left - envelope1.X) / cellWidth + 1e-6) * cellWidth;
            double south = envelope1.Y + Math.Floor((extent.Top - envelope1.Y) / cellHeight + 1e-6) * cellHeight;
            int columns = Math.Max(1, (int)Math.Ceiling((extent.Right - west) / cellWidth - 1e-6));
            int rows = Math.Max(1, (int)Math.Ceiling((extent.Bottom - south) / cellHeight - 1e-6));
            double north = south + rows * cellHeight;
            double nullValue1 = raster1.NullValue;
            double nullValue2 = raster2.NullValue;
            var grid = new double[columns, rows];
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    var centre = new Point(west + (x + 0.5) * cellWidth, north - (y + 0.5) * cellHeight);
                    var value1 = raster1.GetRasterValue(centre) ?? nullValue1;
                    var value2 = raster2.GetRasterValue(centre) ?? nullValue2;
                    grid[x, y] = combine(value1, nullValue1, value2, nullValue2);
                }
            }

            var union = new RasterStoreFast(raster1.RasterDataType, raster1.RasterName)
            {
                Envelope = new Rect(west, south, columns * cellWidth, rows * cellHeight),
                NullValue = nullValue2,
                UTMZone = raster1.UTMZone,
                UTMNS = raster1.UTMNS,
            };
            union.SetGrid(grid);
            return union;
        }

        /// <summary>
        /// The centres of the raster's non-null cells in UTM, with the cell's value as Z, row by row
        /// from the north.
        /// </summary>
        public static IEnumerable<XYZPoint> RasterToUTMPoints(this RasterStore raster)
        {
            var grid = raster.GetGrid();
            if (grid == null)
                yield break;
            for (int y = 0; y < raster.RowCount; y++)
            {
                for (int x = 0; x < raster.ColumnCount; x++)
                {
                    var z = grid[x, y];
                    if (z == raster.NullValue || double.IsNaN(z))
                        continue;
                    var centre = GridPoint2UTM(raster.CellWidth, raster.CellHeight, raster.Envelope, x, y);
                    yield return new XYZPoint(centre.X, centre.Y, z);
                }
            }
        }

        /// <summary>
        /// The value of the cell holding the point (NullValue for an empty cell); null outside the
        /// grid.
        /// </summary>
        public static double? GetRasterValue(this RasterStore raster, double x, double y)
        {
            return GetRasterValue(raster, new Point(x, y));
        }

        /// <summary>
        /// The UTM centre of cell (x, y) of a grid over the envelope with the given cell sizes.
        /// </summary>
        public static Point GridPoint2UTM(double cellWidth, double cellHeight, Rect envelope, int x, int y)
        {
            return new Point(envelope.X + (x + 0.5) * cellWidth, envelope.Y + envelope.Height - (y + 0.5) * cellHeight);
        }

        public static Point GridPoint2UTM(double cellWidth, double cellHeight, Rect envelope, Point<int> gridPoint)
        {
            return GridPoint2UTM(cellWidth, cellHeight, envelope, gridPoint.X, gridPoint.Y);
        }

        /// <summary>
        /// Bilinear value between the four cell centres around (x, y) of a grid over the envelope,
        /// weighting only the non-null ones; nullValue outside the grid or where the point's own
        /// cell is null. With clampToEdge a point outside is first moved onto the grid's edge.
        /// </summary>
        public static double GetRasterValueClosestQuad(this double[,] grid, Rect envelope, double nullValue, double x, double y, bool clampToEdge = false)
        {
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            double cellWidth = envelope.Width / columns, cellHeight = envelope.Height / rows;
            if (clampToEdge)
            {
                x = Math.Max(envelope.Left, Math.Min(envelope.Right - cellWidth * 1e-9, x));
                y = Math.Max(envelope.Top + cellHeight * 1e-9, Math.Min(envelope.Bottom, y));
            }
            double fx = (x - envelope.X) / cellWidth;
            double fy = (envelope.Y + envelope.Height - y) / cellHeight;
            int cellX = (int)Math.Floor(fx);
            int cellY = (int)Math.Floor(fy);
            if (double.IsNaN(fx) || double.IsNaN(fy) || cellX < 0 || cellY < 0 || cellX >= columns || cellY >= rows || grid[cellX, cellY] == nullValue)
                return nullValue;
            fx -= 0.5;
            fy -= 0.5;
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            double tx = fx - x0, ty = fy - y0;
            double sum = 0, weights = 0;
            for (int i = 0; i <= 1; i++)
            {
                for (int j = 0; j <= 1; j++)
                {
                    int cx = Math.Max(0, Math.Min(columns - 1, x0 + i));
                    int cy = Math.Max(0, Math.Min(rows - 1, y0 + j));
                    double value = grid[cx, cy];
                    if (value == nullValue)
                        continue;
                    double weight = (i == 0 ? 1 - tx : tx) * (j == 0 ? 1 - ty : ty);
                    sum += weight * value;
                    weights += weight;
                }
            }
            return weights > 0 ? sum / weights : grid[cellX, cellY];
        }

        /// <summary>
        /// A copy of the raster with its own copy of the grid.
        /// </summary>
        public static RasterStore Clone(RasterStore raster)
        {
            return raster.Clone();
        }

        /// <summary>
        /// Whether the cell is off the grid, on its outer row or column, null, or next to a null cell.
        /// </summary>
        public static bool IsOnBoundry(RasterStoreFast raster, Point<int> gridPoint)
        {
            var grid = raster.Grid;
            int columns = raster.ColumnCount, rows = raster.RowCount;
            if (gridPoint.X < 0 || gridPoint.Y < 0 || gridPoint.X >= columns || gridPoint.Y >= rows)
                return true;
            return GridHelpers.IsOnGridBoundary(grid, columns, rows, gridPoint.X, gridPoint.Y, raster.NullValue);
        }

        /// <summary>
        /// The grid turned so that the compass bearing angleDegrees runs down its rows (the way
        /// south runs in a plain grid) and the bearing 90° anticlockwise of it along its columns
        /// (the way east runs); a bearing of 180 leaves the grid as it is. The turned grid has the source's cell size and lies in a frame turned about the centre
        /// of the source envelope; newEnvelope gets its envelope in that frame. Cells take the
        /// bilinear source value at their centre, null outside the source.
        /// </summary>
        public static double[,] RotateGrid(double[,] grid, Rect envelope, double angleDegrees, double nullValue, ref Rect newEnvelope)
        {
            double cellSize = envelope.Width / grid.GetLength(0);
            double cx = envelope.X + envelope.Width / 2, cy = envelope.Y + envelope.Height / 2;
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            foreach (var corner in new[] { envelope.TopLeft, envelope.TopRight, envelope.BottomLeft, envelope.BottomRight })
            {
                var turned = toTurnedFrame(corner, cx, cy, angleDegrees);
                minX = Math.Min(minX, turned.X); maxX = Math.Max(maxX, turned.X);
                minY = Math.Min(minY, turned.Y); maxY = Math.Max(maxY, turned.Y);
            }
            int columns = Math.Max(1, (int)Math.Ceiling((maxX - minX) / cellSize - 1e-9));
            int rows = Math.Max(1, (int)Math.Ceiling((maxY - minY) / cellSize - 1e-9));
            newEnvelope = new Rect(cx - columns * cellSize / 2, cy - rows * cellSize / 2, columns * cellSize, rows * cellSize);
            var result = new double[columns, rows];
            var turnedEnvelope = newEnvelope;
            System.Threading.Tasks.Parallel.For(0, columns, x =>
            {
                for (int y = 0; y < rows; y++)
                {
                    var utm = fromTurnedFrame(GridPoint2UTM(cellSize, cellSize, turnedEnvelope, x, y), cx, cy, angleDegrees);
                    result[x, y] = GetRasterValueClosestQuad(grid, envelope, nullValue, utm.X, utm.Y);
                }
            });
            return result;
        }

        /// <summary>
        /// The reverse of RotateGrid: each non-null cell of the destination grid (over its UTM
        /// envelope) takes the value of the turned grid at its centre, bilinear with interpolate or
        /// that of the cell holding it otherwise; where the turned grid has none the cell is left
        /// as it is. The frame is turned about the centre of the turned envelope.
        /// </summary>
        public static void RotateGridInto(double[,] turnedGrid, Rect turnedEnvelope, ref double[,] destination, Rect destinationEnvelope, double angleDegrees, double nullValue, bool interpolate)
        {
            double cx = turnedEnvelope.X + turnedEnvelope.Width / 2, cy = turnedEnvelope.Y + turnedEnvelope.Height / 2;
            int columns = destination.GetLength(0), rows = destination.GetLength(1);
            double cellWidth = destinationEnvelope.Width / columns, cellHeight = destinationEnvelope.Height / rows;
            var target = destination;
            System.Threading.Tasks.Parallel.For(0, columns, x =>
            {
                for (int y = 0; y < rows; y++)
                {
                    if (target[x, y] == nullValue)
                        continue;
                    var turned = toTurnedFrame(GridPoint2UTM(cellWidth, cellHeight, destinationEnvelope, x, y), cx, cy, angleDegrees);
                    double value = interpolate
                        ? GetRasterValueClosestQuad(turnedGrid, turnedEnvelope, nullValue, turned.X, turned.Y)
                        : GetRasterValue(turnedGrid, turnedEnvelope, nullValue, turned.X, turned.Y);
                    if (value != nullValue)
                        target[x, y] = value;
                }
            });
        }

        private static Point toTurnedFrame(Point utm, double cx, double cy, double angleDegrees)
        {
            // The bearing of the columns, 90° anticlockwise of the rows' bearing.
            double angle = (angleDegrees - 90) * Math.PI / 180;
            double sin = Math.Sin(angle), cos = Math.Cos(angle);
            double dx = utm.X - cx, dy = utm.Y - cy;
            // Columns follow that bearing; rows (south in the frame) follow it + 90°.
            return new Point(cx + dx * sin + dy * cos, cy - dx * cos + dy * sin);
        }

        private static Point fromTurnedFrame(Point turned, double cx, double cy, double angleDegrees)
        {
            double angle = (angleDegrees - 90) * Math.PI / 180;
            double sin = Math.Sin(angle), cos = Math.Cos(angle);
            double dx = turned.X - cx, dy = turned.Y - cy;
            return new Point(cx + sin * dx - cos * dy, cy + cos * dx + sin * dy);
        }

        /// <summary>
        /// The mean of the non-null cells of the kernelSize by kernelSize block of cells centred on
        /// the cell holding the UTM point (kernelSize 1: that cell alone); nullValue when that cell
        /// is outside the grid or null.
        /// </summary>
        public static double GetRasterValueKernelAveraged(double[,] grid, Rect envelope, double nullValue, double x, double y, int kernelSize)
        {
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            double fx = (x - envelope.X) / (envelope.Width / columns);
            double fy = (envelope.Y + envelope.Height - y) / (envelope.Height / rows);
            if (double.IsNaN(fx) || double.IsNaN(fy))
                return nullValue;
            int column = (int)Math.Floor(fx);
            int row = (int)Math.Floor(fy);
            if (column < 0 || row < 0 || column >= columns || row >= rows || grid[column, row] == nullValue)
                return nullValue;

            int size = Math.Max(1, kernelSize);
            int first = -(size - 1) / 2;
            double sum = 0;
            int count = 0;
            for (int i = first; i < first + size; i++)
            {
                for (int j = first; j < first + size; j++)
                {
                    int cx = column + i, cy = row + j;
                    if (cx < 0 || cy < 0 || cx >= columns || cy >= rows || grid[cx, cy] == nullValue)
                        continue;
                    sum += grid[cx, cy];
                    count++;
                }
            }
            return sum / count;
        }

        /// <summary>
        /// The mean of the non-null cells among the four cell centres around the UTM point, each
        /// weighted by the inverse of its distance from the point (a centre on the point gives its
        /// own value). Cells are cellWidth square (the envelope's division when not above 0).
        /// nullValue when the point's own cell is outside the grid or null.
        /// </summary>
        public static double GetRasterValueBilinearDistanceWeighted(double[,] grid, Rect envelope, double cellWidth, double nullValue, double x, double y)
        {
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            double width = cellWidth > 0 ? cellWidth : envelope.Width / columns;
            double height = cellWidth > 0 ? cellWidth : envelope.Height / rows;
            double fx = (x - envelope.X) / width;
            double fy = (envelope.Y + envelope.Height - y) / height;
            if (double.IsNaN(fx) || double.IsNaN(fy))
                return nullValue;
            int cellX = (int)Math.Floor(fx);
            int cellY = (int)Math.Floor(fy);
            if (cellX < 0 || cellY < 0 || cellX >= columns || cellY >= rows || grid[cellX, cellY] == nullValue)
                return nullValue;

            int x0 = (int)Math.Floor(fx - 0.5);
            int y0 = (int)Math.Floor(fy - 0.5);
            double sum = 0, weights = 0;
            for (int i = 0; i <= 1; i++)
            {
                for (int j = 0; j <= 1; j++)
                {
                    int cx = x0 + i, cy = y0 + j;
                    if (cx < 0 || cy < 0 || cx >= columns || cy >= rows || grid[cx, cy] == nullValue)
                        continue;
                    double distance = Math.Sqrt(Math.Pow((cx + 0.5 - fx) * width, 2) + Math.Pow((cy + 0.5 - fy) * height, 2));
                    if (distance < 1e-9 * width)
                        return grid[cx, cy];
                    sum += grid[cx, cy] / distance;
                    weights += 1 / distance;
                }
            }
            return weights > 0 ? sum / weights : grid[cellX, cellY];
        }

        /// <summary>
        /// The value at the UTM point of a straight line fitted, by weighted least squares, to the
        /// surface's cell values along the bearing (degrees, 0 north) through the point, sampled a
        /// cell apart up to filterSize / 2 either side. Samples nearer the point weigh more (the
        /// weight falls linearly with the distance). nullValue when the point's own cell is outside
        /// the grid or null.
        /// </summary>
        public static double GetRasterValueInlineRegressionWeighted(SerializableGridLayer gridLayer, Point point, double angle, double filterSize)
        {
            var grid = gridLayer.Grid;
            var envelope = gridLayer.Envelope;
            double nullValue = gridLayer.NullValue;
            if (grid == null || GetRasterValue(grid, envelope, nullValue, point.X, point.Y) == nullValue)
                return nullValue;

            double spacing = gridLayer.PixelSize > 0 ? gridLayer.PixelSize : envelope.Width / grid.GetLength(0);
            double half = Math.Max(0, filterSize / 2);
            int steps = spacing > 0 ? (int)Math.Floor(half / spacing) : 0;
            double sw = 0, swd = 0, swv = 0, swdd = 0, swdv = 0;
            for (int k = -steps; k <= steps; k++)
            {
                double d = k * spacing;
                var p = GeoCalcs.MovePoint(point, angle, d);
                double v = GetRasterValue(grid, envelope, nullValue, p.X, p.Y);
                if (v == nullValue || double.IsNaN(v))
                    continue;
                double w = 1 - Math.Abs(d) / (half + spacing);
                sw += w;
                swd += w * d;
                swv += w * v;
                swdd += w * d * d;
                swdv += w * d * v;
            }

            double denominator = sw * swdd - swd * swd;
            if (Math.Abs(denominator) < 1e-12)
                return swv / sw;
            double slope = (sw * swdv - swd * swv) / denominator;
            return (swv - slope * swd) / sw;
        }

        /// <summary>
        /// A thinned copy of surveyed shapes for large surveys: of the points falling in one grid
        /// cell (cellSize metres, aligned to whole multiples) of a shape, only the first is kept,
        /// in the shape's order.
        /// </summary>
        public static List<List<XYZPoint>> SimplifySurvey(List<List<XYZPoint>> shapes, double cellSize = 1.0)
        {
            var result = new List<List<XYZPoint>>();
            if (shapes == null)
                return result;
            foreach (var shape in shapes)
            {
                var seen = new HashSet<(long, long)>();
                var kept = new List<XYZPoint>();
                foreach (var point in shape ?? new List<XYZPoint>())
                {
                    if (seen.Add(((long)Math.Floor(point.X / cellSize), (long)Math.Floor(point.Y / cellSize))))
                        kept.Add(point);
                }
                result.Add(kept);
            }
            return result;
        }
    }
}
