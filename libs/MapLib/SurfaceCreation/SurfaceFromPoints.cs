using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommonLib.HelperCode;

namespace MapLib.SurfaceCreation
{
    /// <summary>
    /// Grids scattered points (survey points, point clouds) into a surface. Each cell takes the mean
    /// of the points inside it; an empty cell within MaxGapCells of cells with points takes their
    /// inverse-distance-weighted mean, and one further away stays empty. The grid lines up with
    /// whole multiples of the cell size.
    /// </summary>
    public class SurfaceFromPoints
    {
        private readonly double[] _sum;
        private readonly int[] _count;

        public SurfaceFromPoints(double minX, double minY, double maxX, double maxY, double cellSize)
        {
            if (cellSize <= 0)
                throw new ArgumentOutOfRangeException(nameof(cellSize));
            CellSize = cellSize;
            West = Math.Floor(minX / cellSize) * cellSize;
            South = Math.Floor(minY / cellSize) * cellSize;
            Columns = (int)Math.Floor((maxX - West) / cellSize) + 1;
            Rows = (int)Math.Floor((maxY - South) / cellSize) + 1;
            _sum = new double[(long)Columns * Rows];
            _count = new int[(long)Columns * Rows];
        }

        public double CellSize { get; }

        public double West { get; }

        public double South { get; }

        public int Columns { get; }

        public int Rows { get; }

        /// <summary>
        /// Points added inside the grid.
        /// </summary>
        public long PointCount { get; private set; }

        /// <summary>
        /// How far, in cells, an empty cell may be from cells with points and still be filled;
        /// by default 2.5 times the typical spacing of the cells with points, and at least 2.
        /// </summary>
        public double? MaxGapCells { get; set; }

        /// <summary>
        /// The number of cells a grid over the bounds would have; to check the size before
        /// creating one.
        /// </summary>
        public static long CellCount(double minX, double minY, double maxX, double maxY, double cellSize)
        {
            double west = Math.Floor(minX / cellSize) * cellSize;
            double south = Math.Floor(minY / cellSize) * cellSize;
            return ((long)Math.Floor((maxX - west) / cellSize) + 1) * ((long)Math.Floor((maxY - south) / cellSize) + 1);
        }

        /// <summary>
        /// A point outside the grid is ignored.
        /// </summary>
        public void Add(double x, double y, double z)
        {
            long column = (long)Math.Floor((x - West) / CellSize);
            long row = Rows - 1 - (long)Math.Floor((y - South) / CellSize);
            if (column < 0 || column >= Columns || row < 0 || row >= Rows || double.IsNaN(z))
                return;
            long index = column * Rows + row;
            _sum[index] += z;
            _count[index]++;
            PointCount++;
        }

        /// <summary>
        /// The grid, indexed [column, row] with row 0 at the north edge; empty cells hold nullValue.
        /// </summary>
        public double[,] GetGrid(double nullValue, CancellationToken cancellationToken = default)
        {
            var grid = new double[Columns, Rows];
            var siteColumns = new List<int>();
            var siteRows = new List<int>();
            var siteValues = new List<double>();
            for (int column = 0; column < Columns; column++)
            {
                for (int row = 0; row < Rows; row++)
                {
                    long index = (long)column * Rows + row;
                    if (_count[index] > 0)
                    {
                        double value = _sum[index] / _count[index];
                        grid[column, row] = value;
                        siteColumns.Add(column);
                        siteRows.Add(row);
                        siteValues.Add(value);
                    }
                    else
                    {
                        grid[column, row] = nullValue;
                    }
                }
            }
            if (siteValues.Count == 0)
                return grid;

            double spacing = Math.Sqrt((double)Columns * Rows / siteValues.Count);
            double maxGap = MaxGapCells ?? Math.Max(2, 2.5 * spacing);
            if (maxGap < 1)
                return grid;
            fillGaps(grid, nullValue, siteColumns, siteRows, siteValues, spacing, maxGap, cancellationToken);
            return grid;
        }

        /// <summary>
        /// Empty cells take the inverse-distance-weighted mean of the cells with points near them.
        /// The cells with points are kept in buckets about one spacing wide; the search goes out
        /// bucket ring by bucket ring, and stops one ring after the first that holds a cell.
        /// </summary>
        private void fillGaps(double[,] grid, double nullValue, List<int> siteColumns, List<int> siteRows, List<double> siteValues,
            double spacing, double maxGap, CancellationToken cancellationToken)
        {
            int bucketSize = Math.Max(1, (int)Math.Round(spacing));
            int bucketColumns = (Columns + bucketSize - 1) / bucketSize;
            int bucketRows = (Rows + bucketSize - 1) / bucketSize;
            var buckets = new List<int>[bucketColumns, bucketRows];
            for (int i = 0; i < siteValues.Count; i++)
            {
                int bc = siteColumns[i] / bucketSize, br = siteRows[i] / bucketSize;
                (buckets[bc, br] ??= new List<int>()).Add(i);
            }

            double maxGap2 = maxGap * maxGap;
            int maxRing = (int)Math.Ceiling(maxGap / bucketSize) + 1;
            var source = (double[,])grid.Clone();
            Parallel.For(0, Columns, new ParallelOptions { CancellationToken = cancellationToken }, column =>
            {
                for (int row = 0; row < Rows; row++)
                {
                    if (source[column, row] != nullValue)
                        continue;
                    int bc = column / bucketSize, br = row / bucketSize;
                    double weights = 0, weighted = 0;
                    int lastRing = maxRing;
                    for (int ring = 0; ring <= lastRing; ring++)
                    {
                        for (int x = bc - ring; x <= bc + ring; x++)
                        {
                            for (int y = br - ring; y <= br + ring; y++)
                            {
                                // Only the ring itself; the inside was searched before.
                                if (Math.Abs(x - bc) != ring && Math.Abs(y - br) != ring)
                                    continue;
                                if (x < 0 || y < 0 || x >= bucketColumns || y >= bucketRows || buckets[x, y] == null)
                                    continue;
                                foreach (int site in buckets[x, y])
                                {
                                    double dx = siteColumns[site] - column, dy = siteRows[site] - row;
                                    double d2 = dx * dx + dy * dy;
                                    if (d2 > maxGap2)
                                        continue;
                                    weights += 1 / d2;
                                    weighted += siteValues[site] / d2;
                                }
                            }
                        }
                        if (weights > 0 && lastRing == maxRing)
                            lastRing = Math.Min(maxRing, ring + 1);
                    }
                    if (weights > 0)
                        grid[column, row] = weighted / weights;
                }
            });
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// The grid as a surface in the given UTM zone.
        /// </summary>
        public RasterStoreFast ToRasterStore(string name, int utmZone, string utmNs, double nullValue = -9999, CancellationToken cancellationToken = default)
        {
            var raster = new RasterStoreFast
            {
                RasterName = name,
                Envelope = new Rect(West, South, Columns * CellSize, Rows * CellSize),
                NullValue = nullValue,
                UTMZone = utmZone,
                UTMNS = utmNs,
                LayerType = SurfaceLayerTypesV2.EG,
            };
            raster.Grid = GetGrid(nullValue, cancellationToken);
            return raster;
        }

        /// <summary>
        /// A surface gridded from the points that have an elevation; null when none has.
        /// </summary>
        public static RasterStoreFast CreateSurface(IEnumerable<XYZPoint> points, double cellSize, int utmZone, string utmNs, string name,
            CancellationToken cancellationToken = default)
        {
            var withZ = points.Where(p => p.HasZ).ToList();
            if (withZ.Count == 0)
                return null;
            var surface = new SurfaceFromPoints(withZ.Min(p => p.X), withZ.Min(p => p.Y), withZ.Max(p => p.X), withZ.Max(p => p.Y), cellSize);
            foreach (var point in withZ)
            {
                surface.Add(point.X, point.Y, point.Z);
            }
            return surface.ToRasterStore(name, utmZone, utmNs, -9999, cancellationToken);
        }
    }
}
