using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// Smoothing by local planes: each cell takes the height, at its centre, of the least-squares
    /// plane through the cells around it, so planes pass through unchanged while bumps and steps
    /// are flattened. Grids are indexed [column, row], row 0 at the north edge.
    /// </summary>
    public static class PlanarSmoothing
    {
        /// <summary>
        /// Smooths over an ellipse reaching primaryRadius metres along angleDegrees (0 east,
        /// counter-clockwise) and secondaryRadius metres across it. Null cells stay null and are
        /// not used. A radius under one cell counts as one cell.
        /// </summary>
        public static double[,] SmoothField(double[,] grid, double nullValue, double pixelSize, double angleDegrees, double primaryRadius, double secondaryRadius, CancellationToken cancellationToken = default)
        {
            var offsets = ellipseOffsets(pixelSize, angleDegrees, primaryRadius, secondaryRadius);
            var result = (double[,])grid.Clone();
            int columns = grid.GetLength(0), rows = grid.GetLength(1);
            Parallel.For(0, columns, new ParallelOptions { CancellationToken = cancellationToken }, x =>
            {
                for (int y = 0; y < rows; y++)
                {
                    if (grid[x, y] != nullValue)
                        result[x, y] = planeValueAt(grid, nullValue, x, y, offsets);
                }
            });
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }

        /// <summary>
        /// Smooths with the kernel's along and across reach, along the grid's columns.
        /// </summary>
        public static double[,] SmoothField(this double[,] grid, double nullValue, SmoothingKernel smoothingBy, CancellationToken cancellationToken = default)
        {
            return SmoothField(grid, nullValue, smoothingBy.SizeMeters, 0, smoothingBy.AlongRadiusMeters, smoothingBy.AcrossRadiusMeters, cancellationToken);
        }

        /// <summary>
        /// Lowers the slopes above maxSlopePerCent by averaging, again and again for at most the
        /// given steps, the cells within the kernel's radius of a steep cell over that radius, so a
        /// step spreads into a ramp; the radius grows one cell at a time from the kernel's minimum
        /// to its maximum whenever a step gains nothing. Only cells that the proximity mask
        /// holds a value for (all cells without a mask) and that lie at least the kernel's boundary
        /// distance inside the surface are changed, and only their slopes count.
        /// CantSmoothIsConvex: no slope was above the limit; Completed: all are now within it;
        /// CouldntAttainSlope: the widest kernel gained nothing more; MaxedIterations: the steps ran
        /// out first. The greatest slope left is returned with the grid.
        /// </summary>
        public static (BlendResult outcome, double maxSlopeAttained, double[,] grid) KillSlopes(double[,] initialSurface, double nullValue, double cellSize, SmoothingKernel kernel, double maxSlopePerCent, int steps, double[,] regionProximityMask = null, ProgressChangedEventHandler progressChangedEventHandler = null, CancellationToken cancellationToken = default)
        {
            var grid = (double[,])initialSurface.Clone();
            int columns = grid.GetLength(0), rows = grid.GetLength(1);
            var edgeDistance = cellsToEdge(grid, nullValue);
            double minimumCells = kernel.MinimumDistanceFromBoundaryMeters / cellSize;
            var editable = new bool[columns, rows];
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    bool inMask = regionProximityMask == null || (regionProximityMask[x, y] != nullValue && !double.IsNaN(regionProximityMask[x, y]));
                    editable[x, y] = grid[x, y] != nullValue && inMask && edgeDistance[x, y] >= minimumCells;
                }
            }

            var slopes = slopeGrid(grid, nullValue, cellSize);
            double maxSlope = maxEditable(slopes, editable);
            if (!(maxSlope > maxSlopePerCent))
                return (BlendResult.CantSmoothIsConvex, maxSlope, grid);

            double radius = Math.Max(kernel.MinimumRadiusInMeters, cellSize);
            for (int step = 0; step < steps; step++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progressChangedEventHandler?.Invoke(null, new ProgressChangedEventArgs(100 * step / Math.Max(1, steps), null));

                var offsets = ellipseOffsets(cellSize, 0, radius, radius);
                // The steep cells and the editable cells within the radius of one.
                var active = new bool[columns, rows];
                for (int x = 0; x < columns; x++)
                {
                    for (int y = 0; y < rows; y++)
                    {
                        if (!editable[x, y] || !(slopes[x, y] > maxSlopePerCent))
                            continue;
                        foreach (var (dc, dr) in offsets)
                        {
                            int px = x + dc, py = y + dr;
                            if (px >= 0 && py >= 0 && px < columns && py < rows && editable[px, py])
                                active[px, py] = true;
                        }
                    }
                }
                var current = grid;
                var smoothed = (double[,])grid.Clone();
                Parallel.For(0, columns, x =>
                {
                    for (int y = 0; y < rows; y++)
                    {
                        if (active[x, y])
                            smoothed[x, y] = meanValueAt(current, nullValue, x, y, offsets);
                    }
                });
                grid = smoothed;
                slopes = slopeGrid(grid, nullValue, cellSize);
                double newMax = maxEditable(slopes, editable);
                if (!(newMax > maxSlopePerCent))
                    return (BlendResult.Completed, newMax, grid);
                if (newMax > maxSlope - 1e-9)
                {
                    radius += cellSize;
                    if (radius > Math.Max(kernel.MaximumRadiusInMeters, cellSize) + 1e-9)
                        return (BlendResult.CouldntAttainSlope, newMax, grid);
                }
                maxSlope = Math.Min(maxSlope, newMax);
            }
            return (BlendResult.MaxedIterations, maxEditable(slopes, editable), grid);
        }

        /// <summary>
        /// Least-squares plane z = height + gx·dx + gy·dy; false when the points fix no plane.
        /// </summary>
        private static bool fitPlane(IList<(double dx, double dy, double z)> points, out double height, out double gx, out double gy)
        {
            double n = 0, sx = 0, sy = 0, sz = 0, sxx = 0, syy = 0, sxy = 0, sxz = 0, syz = 0;
            foreach (var (dx, dy, z) in points)
            {
                n++; sx += dx; sy += dy; sz += z;
                sxx += dx * dx; syy += dy * dy; sxy += dx * dy; sxz += dx * z; syz += dy * z;
            }
            height = gx = gy = double.NaN;
            if (n < 3)
                return false;
            // Centred sums give a 2x2 system for the gradient.
            double mx = sx / n, my = sy / n, mz = sz / n;
            double cxx = sxx - n * mx * mx, cyy = syy - n * my * my, cxy = sxy - n * mx * my;
            double cxz = sxz - n * mx * mz, cyz = syz - n * my * mz;
            double det = cxx * cyy - cxy * cxy;
            if (Math.Abs(det) <= 1e-12 * Math.Max(1, cxx * cyy))
                return false;
            gx = (cxz * cyy - cyz * cxy) / det;
            gy = (cyz * cxx - cxz * cxy) / det;
            height = mz - gx * mx - gy * my;
            return true;
        }

        /// <summary>
        /// The height at the cell of the plane through its non-null neighbours; their mean where
        /// they fix no plane.
        /// </summary>
        private static double planeValueAt(double[,] grid, double nullValue, int x, int y, List<(int dc, int dr)> offsets)
        {
            int columns = grid.GetLength(0), rows = grid.GetLength(1);
            var points = new List<(double dx, double dy, double z)>(offsets.Count);
            double sum = 0;
            foreach (var (dc, dr) in offsets)
            {
                int px = x + dc, py = y + dr;
                if (px < 0 || py < 0 || px >= columns || py >= rows)
                    continue;
                double z = grid[px, py];
                if (z == nullValue)
                    continue;
                points.Add((dc, -dr, z));
                sum += z;
            }
            if (fitPlane(points, out double height, out _, out _))
                return height;
            return points.Count > 0 ? sum / points.Count : grid[x, y];
        }

        /// <summary>
        /// The mean of the non-null cells at the offsets around the cell.
        /// </summary>
        private static double meanValueAt(double[,] grid, double nullValue, int x, int y, List<(int dc, int dr)> offsets)
        {
            int columns = grid.GetLength(0), rows = grid.GetLength(1);
            double sum = 0;
            int count = 0;
            foreach (var (dc, dr) in offsets)
            {
                int px = x + dc, py = y + dr;
                if (px < 0 || py < 0 || px >= columns || py >= rows || grid[px, py] == nullValue)
                    continue;
                sum += grid[px, py];
                count++;
            }
            return count > 0 ? sum / count : grid[x, y];
        }

        /// <summary>
        /// Cell offsets within the ellipse; the axes are at least one cell long.
        /// </summary>
        private static List<(int dc, int dr)> ellipseOffsets(double pixelSize, double angleDegrees, double primaryRadius, double secondaryRadius)
        {
            double a = Math.Max(1, primaryRadius / pixelSize), b = Math.Max(1, secondaryRadius / pixelSize);
            double angle = angleDegrees * Math.PI / 180;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            int reach = (int)Math.Ceiling(Math.Max(a, b));
            var offsets = new List<(int, int)>();
            for (int dc = -reach; dc <= reach; dc++)
            {
                for (int dr = -reach; dr <= reach; dr++)
                {
                    double dx = dc, dy = -dr;
                    double u = dx * cos + dy * sin, v = -dx * sin + dy * cos;
                    if ((u * u) / (a * a) + (v * v) / (b * b) <= 1 + 1e-9)
                        offsets.Add((dc, dr));
                }
            }
            return offsets;
        }

        /// <summary>
        /// Slope in percent by central differences, one-sided beside nulls and edges; 0 where
        /// neither side holds a value.
        /// </summary>
        private static double[,] slopeGrid(double[,] grid, double nullValue, double cellSize)
        {
            int columns = grid.GetLength(0), rows = grid.GetLength(1);
            var slopes = new double[columns, rows];
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    if (grid[x, y] == nullValue)
                        continue;
                    double gx = difference(grid, nullValue, x, y, 1, 0) / cellSize;
                    double gy = difference(grid, nullValue, x, y, 0, 1) / cellSize;
                    slopes[x, y] = 100 * Math.Sqrt(gx * gx + gy * gy);
                }
            }
            return slopes;
        }

        private static double difference(double[,] grid, double nullValue, int x, int y, int sx, int sy)
        {
            int columns = grid.GetLength(0), rows = grid.GetLength(1);
            bool hasNext = x + sx < columns && y + sy < rows && grid[x + sx, y + sy] != nullValue;
            bool hasPrevious = x - sx >= 0 && y - sy >= 0 && grid[x - sx, y - sy] != nullValue;
            if (hasNext && hasPrevious)
                return (grid[x + sx, y + sy] - grid[x - sx, y - sy]) / 2;
            if (hasNext)
                return grid[x + sx, y + sy] - grid[x, y];
            if (hasPrevious)
                return grid[x, y] - grid[x - sx, y - sy];
            return 0;
        }

        private static double maxEditable(double[,] slopes, bool[,] editable)
        {
            double max = 0;
            for (int x = 0; x < slopes.GetLength(0); x++)
                for (int y = 0; y < slopes.GetLength(1); y++)
                    if (editable[x, y] && slopes[x, y] > max)
                        max = slopes[x, y];
            return max;
        }

        /// <summary>
        /// Steps (eight-way) from each cell to the nearest null cell or the grid's outside.
        /// </summary>
        private static int[,] cellsToEdge(double[,] grid, double nullValue)
        {
            int columns = grid.GetLength(0), rows = grid.GetLength(1);
            var distance = new int[columns, rows];
            var queue = new Queue<(int, int)>();
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    bool edge = grid[x, y] == nullValue || x == 0 || y == 0 || x == columns - 1 || y == rows - 1;
                    distance[x, y] = edge ? 0 : int.MaxValue;
                    if (edge)
                        queue.Enqueue((x, y));
                }
            }
            while (queue.Count > 0)
            {
                var (x, y) = queue.Dequeue();
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int nx = x + dx, ny = y + dy;
                        if (nx < 0 || ny < 0 || nx >= columns || ny >= rows || distance[nx, ny] <= distance[x, y] + 1)
                            continue;
                        distance[nx, ny] = distance[x, y] + 1;
                        queue.Enqueue((nx, ny));
                    }
                }
            }
            return distance;
        }
    }
}
