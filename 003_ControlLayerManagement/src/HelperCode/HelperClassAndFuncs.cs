using System;
using System.Collections.Generic;
using CommonLib.HelperCode;
using MapLib;

namespace ControlLayerManagement.HelperCode
{
    /// <summary>
    /// Raster helpers for layers: the cells a straight line crosses, and the sum of two rasters.
    /// </summary>
    public static class HelperClassAndFuncs
    {
        /// <summary>
        /// The cells of the straight line from (x0, y0) to (x1, y1), both ends included, one per
        /// step along its longer axis (Bresenham).
        /// </summary>
        public static IEnumerable<Point<int>> GetPointsOnLine(int x0, int y0, int x1, int y1)
        {
            bool steep = Math.Abs(y1 - y0) > Math.Abs(x1 - x0);
            if (steep)
            {
                (x0, y0) = (y0, x0);
                (x1, y1) = (y1, x1);
            }
            if (x0 > x1)
            {
                (x0, x1) = (x1, x0);
                (y0, y1) = (y1, y0);
            }
            int dx = x1 - x0;
            int dy = Math.Abs(y1 - y0);
            int error = dx / 2;
            int yStep = y0 < y1 ? 1 : -1;
            int y = y0;
            for (int x = x0; x <= x1; x++)
            {
                yield return steep ? new Point<int>(y, x) : new Point<int>(x, y);
                error -= dy;
                if (error < 0)
                {
                    y += yStep;
                    error += dx;
                }
            }
        }

        /// <summary>
        /// The first raster with the second's values added where both have one (the second's
        /// cells at the first's places); elsewhere the first's value stays. The first is changed
        /// and returned.
        /// </summary>
        public static RasterStore OverlayRasterStoresByAddition(RasterStore raster, RasterStore addition)
        {
            if (raster == null || addition == null)
                return raster;
            var grid = raster.GetGrid();
            var added = addition.GetGrid();
            if (grid == null || added == null)
                return raster;
            for (int x = 0; x < raster.ColumnCount; x++)
            {
                for (int y = 0; y < raster.RowCount; y++)
                {
                    if (grid[x, y] == raster.NullValue)
                        continue;
                    var utm = new System.Windows.Point(raster.Envelope.X + (x + 0.5) * raster.CellWidth, raster.Envelope.Y + raster.Envelope.Height - (y + 0.5) * raster.CellHeight);
                    var value = added.GetRasterValue(addition.Envelope, addition.NullValue, utm.X, utm.Y);
                    if (value != addition.NullValue)
                        grid[x, y] += value;
                }
            }
            raster.SetGrid(grid);
            return raster;
        }
    }
}
