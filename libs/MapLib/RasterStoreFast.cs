using System;
using System.Collections.Generic;
using System.Threading;
using CommonLib.HelperCode;
using TwoDTree.Double;

namespace MapLib
{
    /// <summary>
    /// The raster with its grid open as a property and cell indexers.
    /// </summary>
    public class RasterStoreFast : RasterStore
    {
        public RasterStoreFast()
        {
        }

        public RasterStoreFast(RasterDataTypes rasterDataType, string rasterName)
            : base(rasterDataType, rasterName)
        {
        }

        public SurfaceLayerTypesV2 LayerType { get; set; }

        public double[,] Grid
        {
            get { return _grid; }
            set { SetGrid(value); }
        }

        public double this[int x, int y]
        {
            get { return _grid[x, y]; }
            set
            {
                _grid[x, y] = value;
                invalidateStatistics();
            }
        }

        public double this[Point<int> gridPoint]
        {
            get { return _grid[gridPoint.X, gridPoint.Y]; }
            set
            {
                _grid[gridPoint.X, gridPoint.Y] = value;
                invalidateStatistics();
            }
        }

        /// <summary>
        /// Index of the raster's edge cells, kept by the drain tools; whoever changes the heights
        /// clears it.
        /// </summary>
        public TwoDTree<Point<int>> EdgesKdTree { get; set; }

        public double this[PoInt gridPoint]
        {
            get { return _grid[gridPoint.X, gridPoint.Y]; }
            set
            {
                _grid[gridPoint.X, gridPoint.Y] = value;
                invalidateStatistics();
            }
        }

        /// <summary>
        /// A copy with the georeference of this raster and the given grid (its own copy of this
        /// grid when none is given).
        /// </summary>
        public new RasterStoreFast Clone(double[,] grid)
        {
            var copy = (RasterStoreFast)MemberwiseClone();
            copy.SetGrid(grid ?? GridHelpers.CloneGrid(_grid));
            copy.EdgesKdTree = null;
            return copy;
        }

        public bool IsInBounds(Point<int> gridPoint)
        {
            return gridPoint != null && gridPoint.X >= 0 && gridPoint.Y >= 0 && gridPoint.X < ColumnCount && gridPoint.Y < RowCount;
        }

        /// <summary>
        /// The cell holding a UTM point; null outside the grid.
        /// </summary>
        public PoInt? Utm2GridPoint(System.Windows.Point utm)
        {
            var cell = this.UTM2GridPoint_Obsolete(utm);
            return IsInBounds(cell) ? new PoInt(cell.X, cell.Y) : (PoInt?)null;
        }

        /// <summary>
        /// The value of the cell holding a UTM point; null outside the grid or on an empty cell.
        /// </summary>
        public double? GetElevation(System.Windows.Point utm)
        {
            var cell = Utm2GridPoint(utm);
            if (cell == null || _grid[cell.Value.X, cell.Value.Y] == NullValue)
                return null;
            return _grid[cell.Value.X, cell.Value.Y];
        }

        /// <summary>
        /// The cells whose centres lie inside the polygon (even-odd rule), found by scanning each
        /// row of cell centres across the polygon's edges, whatever their direction.
        /// </summary>
        public List<Point<int>> GridPointsInPolygonByScanLineOblique(List<System.Windows.Point> polygon, CancellationToken cancellationToken = default)
        {
            var cells = new List<Point<int>>();
            if (polygon == null || polygon.Count < 3)
                return cells;
            var envelope = Envelope;
            double north = envelope.Y + envelope.Height;
            for (int y = 0; y < RowCount; y++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                double py = north - (y + 0.5) * CellHeight;
                var crossings = new List<double>();
                for (int i = 0; i < polygon.Count; i++)
                {
                    var a = polygon[i];
                    var b = polygon[(i + 1) % polygon.Count];
                    if ((a.Y > py) != (b.Y > py))
                        crossings.Add(a.X + (py - a.Y) / (b.Y - a.Y) * (b.X - a.X));
                }
                crossings.Sort();
                for (int k = 0; k + 1 < crossings.Count; k += 2)
                {
                    int first = Math.Max(0, (int)Math.Ceiling((crossings[k] - envelope.X) / CellWidth - 0.5));
                    int last = Math.Min(ColumnCount - 1, (int)Math.Floor((crossings[k + 1] - envelope.X) / CellWidth - 0.5));
                    for (int x = first; x <= last; x++)
                        cells.Add(new Point<int>(x, y));
                }
            }
            return cells;
        }

        /// <summary>
        /// Smooths the grid in place the given number of times, each time giving every non-null
        /// cell the mean of the non-null cells of its 3x3 neighbourhood; returns this raster.
        /// </summary>
        public RasterStoreFast ApplyGridSmooth(int steps, CancellationToken cancellationToken = default)
        {
            for (int step = 0; step < steps; step++)
            {
                var source = _grid;
                var result = (double[,])source.Clone();
                int columns = ColumnCount, rows = RowCount;
                double nullValue = NullValue;
                System.Threading.Tasks.Parallel.For(0, columns, new System.Threading.Tasks.ParallelOptions { CancellationToken = cancellationToken }, x =>
                {
                    for (int y = 0; y < rows; y++)
                    {
                        if (source[x, y] == nullValue)
                            continue;
                        double sum = 0;
                        int count = 0;
                        for (int nx = Math.Max(0, x - 1); nx <= Math.Min(columns - 1, x + 1); nx++)
                            for (int ny = Math.Max(0, y - 1); ny <= Math.Min(rows - 1, y + 1); ny++)
                                if (source[nx, ny] != nullValue)
                                {
                                    sum += source[nx, ny];
                                    count++;
                                }
                        result[x, y] = sum / count;
                    }
                });
                SetGrid(result);
            }
            return this;
        }

        public override RasterStoreFast Clone()
        {
            return (RasterStoreFast)base.Clone();
        }
    }
}
