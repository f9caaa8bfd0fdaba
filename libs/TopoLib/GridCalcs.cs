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

        /// <summary>
        /// The plane of best fit (least squares) through the window of gridCellCount x
        /// gridCellCount cells centred on the cell that holds the location, as
        /// FitPlaneToGrid.GetPlaneOfBestFit gives it: [a, b, c] of z = a·col + b·row + c, per cell
        /// of the whole grid. A level plane at the window's mean where its cells fix no plane.
        /// </summary>
        public static double[] PlaneCoefficientsAtPoint(double[,] grid, Rect envelope, double nullValue, Point location, int gridCellCount)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var column = (int)Math.Floor((location.X - envelope.X) / (envelope.Width / columns));
            var row = (int)Math.Floor((envelope.Y + envelope.Height - location.Y) / (envelope.Height / rows));
            var half = Math.Max(0, gridCellCount / 2);
            var firstColumn = Math.Max(0, column - half);
            var firstRow = Math.Max(0, row - half);
            var lastColumn = Math.Min(columns - 1, column + half);
            var lastRow = Math.Min(rows - 1, row + half);
            if (lastColumn < firstColumn || lastRow < firstRow)
            {
                return new[] { 0.0, 0.0, 0.0 };
            }

            var window = new double[lastColumn - firstColumn + 1, lastRow - firstRow + 1];
            double sum = 0;
            var count = 0;
            for (var c = firstColumn; c <= lastColumn; c++)
            {
                for (var r = firstRow; r <= lastRow; r++)
                {
                    var z = grid[c, r];
                    window[c - firstColumn, r - firstRow] = z;
                    if (z != nullValue && !double.IsNaN(z))
                    {
                        sum += z;
                        count++;
                    }
                }
            }
            try
            {
                FitPlaneToGrid.GetPlaneOfBestFit(window, out double[] coefficients, nullValue);
                // From the window's cells to the grid's.
                coefficients[2] -= coefficients[0] * firstColumn + coefficients[1] * firstRow;
                return coefficients;
            }
            catch (CommonLib.MatrixMath.SingularMatrixException)
            {
                return new[] { 0.0, 0.0, count > 0 ? sum / count : 0.0 };
            }
        }

        /// <summary>
        /// The plane of best fit (least squares) through the cells within kernelWidth / 2 cells
        /// of the point: Item1 its aspect, the compass bearing it falls towards (0 north,
        /// clockwise), Item2 its slope in percent, Item3 its height at the point. NaN in all three
        /// where fewer than three cells hold values or they fix no plane.
        /// </summary>
        public static Tuple<double, double, double> CalculateAspectSlopeAndElevation(double[,] grid, Rect envelope, double nullValue, Point location, int kernelWidth)
        {
            var none = Tuple.Create(double.NaN, double.NaN, double.NaN);
            if (grid == null || envelope.IsEmpty)
            {
                return none;
            }
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            if (columns == 0 || rows == 0)
            {
                return none;
            }
            var cellWidth = envelope.Width / columns;
            var cellHeight = envelope.Height / rows;
            var north = envelope.Y + envelope.Height;
            var column = (int)Math.Floor((location.X - envelope.X) / cellWidth);
            var row = (int)Math.Floor((north - location.Y) / cellHeight);
            var half = Math.Max(1, kernelWidth / 2);
            double n = 0, sx = 0, sy = 0, sz = 0, sxx = 0, syy = 0, sxy = 0, sxz = 0, syz = 0;
            for (var c = column - half; c <= column + half; c++)
            {
                for (var r = row - half; r <= row + half; r++)
                {
                    if (c < 0 || c >= columns || r < 0 || r >= rows || grid[c, r] == nullValue || double.IsNaN(grid[c, r]))
                    {
                        continue;
                    }
                    // cell centre relative to the point, y north
                    var x = envelope.X + (c + 0.5) * cellWidth - location.X;
                    var y = north - (r + 0.5) * cellHeight - location.Y;
                    var z = grid[c, r];
                    n++;
                    sx += x; sy += y; sz += z;
                    sxx += x * x; syy += y * y; sxy += x * y; sxz += x * z; syz += y * z;
                }
            }
            if (n < 3)
            {
                return none;
            }
            double mx = sx / n, my = sy / n, mz = sz / n;
            double cxx = sxx - n * mx * mx, cyy = syy - n * my * my, cxy = sxy - n * mx * my;
            double cxz = sxz - n * mx * mz, cyz = syz - n * my * mz;
            var det = cxx * cyy - cxy * cxy;
            if (Math.Abs(det) <= 1e-12 * Math.Max(1, cxx * cyy))
            {
                return none;
            }
            var gx = (cxz * cyy - cyz * cxy) / det;
            var gy = (cyz * cxx - cxz * cxy) / det;
            var height = mz - gx * mx - gy * my;
            var aspect = Math.Atan2(-gx, -gy) * 180 / Math.PI;
            if (aspect < 0)
            {
                aspect += 360;
            }
            return Tuple.Create(aspect, 100 * Math.Sqrt(gx * gx + gy * gy), height);
        }
    }
}
