using System;

namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// The slope of a surface along one compass direction, as a grid of percentages. The grid is
    /// indexed [column, row], row 0 at the north edge.
    /// </summary>
    public class ElevationGridToDirectionalSlope
    {
        private readonly double[,] _grid;
        private readonly double _nullValue;
        private readonly double _pixelSize;

        public ElevationGridToDirectionalSlope(double[,] grid, double nullValue, double pixelSize)
        {
            _grid = grid;
            _nullValue = nullValue;
            _pixelSize = pixelSize;
        }

        /// <summary>
        /// Raised when CreateSlopeSurface has set DirectionalSlopeGrid.
        /// </summary>
        public event EventHandler ProcessingCompletededEvent;

        public double[,] DirectionalSlopeGrid { get; private set; }

        /// <summary>
        /// The fall in percent towards the bearing (0 north, clockwise) by central differences,
        /// one-sided beside nulls and edges; null cells stay null. heightUnits names the units of
        /// the heights ("m", or "ft" for feet); the cell size is in metres. Without
        /// backSlopesNegative, ground rising towards the bearing counts as a positive slope too.
        /// </summary>
        public void CreateSlopeSurface(double directionDegrees, string heightUnits, bool backSlopesNegative)
        {
            double toMetres = heightUnits != null && heightUnits.StartsWith("f", StringComparison.OrdinalIgnoreCase) ? 0.3048 : 1;
            double bearing = directionDegrees * Math.PI / 180;
            double east = Math.Sin(bearing), north = Math.Cos(bearing);
            int columns = _grid.GetLength(0), rows = _grid.GetLength(1);
            var result = new double[columns, rows];
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    if (_grid[x, y] == _nullValue)
                    {
                        result[x, y] = _nullValue;
                        continue;
                    }
                    double gx = difference(x, y, 1, 0, columns, rows) / _pixelSize;
                    // Rows run south, so the northward rise is the negative of the row difference.
                    double gy = -difference(x, y, 0, 1, columns, rows) / _pixelSize;
                    double fall = -100 * toMetres * (gx * east + gy * north);
                    result[x, y] = backSlopesNegative ? fall : Math.Abs(fall);
                }
            }
            DirectionalSlopeGrid = result;
            ProcessingCompletededEvent?.Invoke(this, EventArgs.Empty);
        }

        private double difference(int x, int y, int sx, int sy, int columns, int rows)
        {
            bool hasNext = x + sx < columns && y + sy < rows && _grid[x + sx, y + sy] != _nullValue;
            bool hasPrevious = x - sx >= 0 && y - sy >= 0 && _grid[x - sx, y - sy] != _nullValue;
            if (hasNext && hasPrevious)
                return (_grid[x + sx, y + sy] - _grid[x - sx, y - sy]) / 2;
            if (hasNext)
                return _grid[x + sx, y + sy] - _grid[x, y];
            if (hasPrevious)
                return _grid[x, y] - _grid[x - sx, y - sy];
            return 0;
        }
    }
}
