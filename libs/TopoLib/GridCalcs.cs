using System;
using System.Windows;

namespace TopoLib
{
    /// <summary>
    /// Slope calculations on elevation grids indexed [column, row], row 0 at the top (maximum Y)
    /// of the grid's envelope, in metres.
    /// </summary>
    public static class GridCalcs
    {
        /// <summary>
        /// Fits a plane (least squares) to the window of gridCellCount x gridCellCount cells centred
        /// on the cell that holds the location, and gives its steepest slope in percent (never
        /// negative) and the direction of steepest descent in degrees counter-clockwise from east.
        /// Null outside the grid, for a level plane, or when fewer than half the window's cells (or
        /// fewer than 3) hold values. The slopes grid's cellSize does not enter the fit.
        /// </summary>
        public static (double Slope, double Heading)? GetSlopeAndHeadingAtPoint(double[,] grid, Rect envelope, double cellSize,
            double nullValue, Point location, int gridCellCount)
        {
            if (grid == null || envelope.IsEmpty || gridCellCount < 1)
            {
                return null;
            }
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            if (columns == 0 || rows == 0)
            {
                return null;
            }
            var cellWidth = envelope.Width / columns;
            var cellHeight = envelope.Height / rows;
            var column = (int)Math.Floor((location.X - envelope.X) / cellWidth);
            var row = (int)Math.Floor((envelope.Y + envelope.Height - location.Y) / cellHeight);
            if (column < 0 || column >= columns || row < 0 || row >= rows)
            {
                return null;
            }

            var half = gridCellCount / 2;
            double n = 0, sx = 0, sy = 0, sz = 0, sxx = 0, syy = 0, sxy = 0, sxz = 0, syz = 0;
            for (var c = column - half; c <= column + half; c++)
            {
                for (var r = row - half; r <= row + half; r++)
                {
                    if (c < 0 || c >= columns || r < 0 || r >= rows)
                    {
                        continue;
                    }
                    var z = grid[c, r];
                    if (z == nullValue || double.IsNaN(z))
                    {
                        continue;
                    }
                    // relative to the centre cell, y north
                    var x = (c - column) * cellWidth;
                    var y = (row - r) * cellHeight;
                    n++;
                    sx += x;
                    sy += y;
                    sz += z;
                    sxx += x * x;
                    syy += y * y;
                    sxy += x * y;
                    sxz += x * z;
                    syz += y * z;
                }
            }
            var windowCells = (2 * half + 1) * (2 * half + 1);
            if (n < 3 || n * 2 < windowCells)
            {
                return null;
            }

            // normal equations of z = a x + b y + c, by Cramer's rule
            var det = sxx * (syy * n - sy * sy) - sxy * (sxy * n - sy * sx) + sx * (sxy * sy - syy * sx);
            if (Math.Abs(det) < 1e-12)
            {
                return null;
            }
            var a = (sxz * (syy * n - sy * sy) - sxy * (syz * n - sy * sz) + sx * (syz * sy - syy * sz)) / det;
            var b = (sxx * (syz * n - sz * sy) - sxz * (sxy * n - sy * sx) + sx * (sxy * sz - syz * sx)) / det;
            var gradient = Math.Sqrt(a * a + b * b);
            if (gradient == 0)
            {
                return null;
            }
            return (100 * gradient, Math.Atan2(-b, -a) * 180 / Math.PI);
        }
    }
}
