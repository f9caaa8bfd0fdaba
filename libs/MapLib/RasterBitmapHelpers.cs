using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MapLib
{
    /// <summary>
    /// Draws grids as bitmaps: one pixel per cell, column 0 at the left and row 0 at the top;
    /// null cells are transparent. The bitmaps are frozen, so any thread may use them.
    /// </summary>
    public static class RasterBitmapHelpers
    {
        /// <summary>
        /// Colours each cell from the ramp by where its value lies between statistics.Minimum
        /// (step 0) and statistics.Maximum (step 255); values beyond the range take the end
        /// colours. ARGBBYTE cells are drawn in the colour they hold. With useHillShade the colours
        /// are shaded as lit from the north-west, taking one cell as one unit of the values.
        /// </summary>
        public static WriteableBitmap CreateBitmapUsingContinuousColors(double[,] grid, double nullValue, DataStatistics statistics, ContinuousColorTables colorTable, RasterDataTypes rasterDataType, bool useHillShade)
        {
            return continuous(grid, nullValue, statistics, colorTable, rasterDataType, useHillShade, 1);
        }

        /// <summary>
        /// The raster drawn with its own ramp (the selected surface ramp when it has none) over its
        /// value range; hill shading uses the real cell size.
        /// </summary>
        public static WriteableBitmap CreateBitmapUsingContinuousColors(this RasterStore raster, bool useHillShade)
        {
            return continuous(raster.GetGrid(), raster.NullValue, raster.ZStatistics, raster.ContinuousColorTable ?? ColorTablesLib.SelectedContinuousColorTable(),
                raster.RasterDataType, useHillShade, raster.CellWidth);
        }

        /// <summary>
        /// The raster drawn with its own ramp (the selected surface ramp when it has none) over the
        /// range of the given statistics (its own without).
        /// </summary>
        public static WriteableBitmap CreateBitmapUsingContinuousColors(this RasterStore raster, DataStatistics statistics = null, bool useHillshading = false)
        {
            return continuous(raster.GetGrid(), raster.NullValue, statistics ?? raster.ZStatistics, raster.ContinuousColorTable ?? ColorTablesLib.SelectedContinuousColorTable(),
                raster.RasterDataType, useHillshading, raster.CellWidth);
        }

        /// <summary>
        /// Colours each cell by the first class holding its value; cells no class holds are
        /// transparent.
        /// </summary>
        public static WriteableBitmap CreateBitmapUsingThematicColors(double[,] grid, double nullValue, List<DiscreteColorTableEntry> colorTable, bool useHillShade)
        {
            return thematic(grid, nullValue, colorTable, useHillShade, 1);
        }

        /// <summary>
        /// The raster drawn with its thematic classes; hill shading uses the real cell size.
        /// </summary>
        public static WriteableBitmap CreateBitmapUsingThematicColors(this RasterStore raster, bool useHillShade)
        {
            return thematic(raster.GetGrid(), raster.NullValue, raster.ColorTableList, useHillShade, raster.CellWidth);
        }

        /// <summary>
        /// The raster drawn with its thematic classes when they are valid, otherwise with its ramp.
        /// </summary>
        public static WriteableBitmap Raster2Bitmap(RasterStore raster, bool useHillShade)
        {
            if (ColorTablesLib.DiscreteColorTablesAreValid(raster.ColorTableList))
                return thematic(raster.GetGrid(), raster.NullValue, raster.ColorTableList, useHillShade, raster.CellWidth);
            return CreateBitmapUsingContinuousColors(raster, useHillShade);
        }

        /// <summary>
        /// The raster drawn as Raster2Bitmap draws it.
        /// </summary>
        public static WriteableBitmap ToBitmap(this RasterStore raster, bool useHillShade)
        {
            return Raster2Bitmap(raster, useHillShade);
        }

        private static WriteableBitmap continuous(double[,] grid, double nullValue, DataStatistics statistics, ContinuousColorTables colorTable, RasterDataTypes rasterDataType, bool useHillShade, double cellSize)
        {
            if (rasterDataType == RasterDataTypes.ARGBBYTE)
            {
                return draw(grid, nullValue, value =>
                {
                    uint argb = (uint)(long)value;
                    return ((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
                }, useHillShade, cellSize);
            }

            colorTable = colorTable ?? ColorTablesLib.SelectedContinuousColorTable();
            statistics = statistics ?? new DataStatistics(grid, nullValue);
            double minimum = statistics.Minimum;
            double range = statistics.Maximum - statistics.Minimum;
            int last = ContinuousColorTables.STEPS - 1;
            return draw(grid, nullValue, value =>
            {
                int step = range > 0 ? (int)Math.Round((value - minimum) / range * last) : 0;
                step = Math.Max(0, Math.Min(last, step));
                return (255, (byte)colorTable.ColorTableRed[step], (byte)colorTable.ColorTableGreen[step], (byte)colorTable.ColorTableBlue[step]);
            }, useHillShade, cellSize);
        }

        private static WriteableBitmap thematic(double[,] grid, double nullValue, List<DiscreteColorTableEntry> colorTable, bool useHillShade, double cellSize)
        {
            return draw(grid, nullValue, value =>
            {
                foreach (var entry in colorTable)
                {
                    if (entry.Contains(value))
                        return ((byte)entry.Alpha, (byte)entry.Red, (byte)entry.Green, (byte)entry.Blue);
                }
                return (0, 0, 0, 0);
            }, useHillShade, cellSize);
        }

        private static WriteableBitmap draw(double[,] grid, double nullValue, Func<double, (byte a, byte r, byte g, byte b)> colourOf, bool useHillShade, double cellSize)
        {
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            var pixels = new byte[columns * rows * 4];
            Parallel.For(0, rows, y =>
            {
                for (int x = 0; x < columns; x++)
                {
                    double value = grid[x, y];
                    if (value == nullValue || double.IsNaN(value))
                        continue;
                    var (a, r, g, b) = colourOf(value);
                    if (useHillShade)
                    {
                        double light = 0.6 + 0.4 * hillShade(grid, nullValue, x, y, cellSize);
                        r = (byte)Math.Round(r * light);
                        g = (byte)Math.Round(g * light);
                        b = (byte)Math.Round(b * light);
                    }
                    int i = (y * columns + x) * 4;
                    pixels[i] = b;
                    pixels[i + 1] = g;
                    pixels[i + 2] = r;
                    pixels[i + 3] = a;
                }
            });

            var bitmap = new WriteableBitmap(Math.Max(1, columns), Math.Max(1, rows), 96, 96, PixelFormats.Bgra32, null);
            if (columns > 0 && rows > 0)
                bitmap.WritePixels(new Int32Rect(0, 0, columns, rows), pixels, columns * 4, 0);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Lambert shading (0 dark .. 1 fully lit) for a sun in the north-west, 45 degrees high.
        /// Null or missing neighbours count as level with the cell.
        /// </summary>
        private static double hillShade(double[,] grid, double nullValue, int x, int y, double cellSize)
        {
            double z = grid[x, y];
            double at(int xx, int yy)
            {
                if (xx < 0 || yy < 0 || xx >= grid.GetLength(0) || yy >= grid.GetLength(1))
                    return z;
                double v = grid[xx, yy];
                return v == nullValue || double.IsNaN(v) ? z : v;
            }

            double size = cellSize > 0 ? cellSize : 1;
            double dzdx = (at(x + 1, y) - at(x - 1, y)) / (2 * size);
            // Rows run southwards, so north is the lower row index.
            double dzdy = (at(x, y - 1) - at(x, y + 1)) / (2 * size);
            // Surface normal (-dz/dx, -dz/dy, 1) against the sun direction.
            double sunX = -Math.Sqrt(0.25), sunY = Math.Sqrt(0.25), sunZ = Math.Sqrt(0.5);
            double length = Math.Sqrt(dzdx * dzdx + dzdy * dzdy + 1);
            double shade = (-dzdx * sunX - dzdy * sunY + sunZ) / length;
            return Math.Max(0, Math.Min(1, shade));
        }
    

        /// <summary>
        /// A raster of the bitmap's colours over the extent: one cell per pixel (row 0 the top,
        /// north), each holding the packed colour (alpha, red, green, blue bytes, alpha highest);
        /// fully transparent pixels are null cells.
        /// </summary>
        public static RasterStoreFast ToRasterStore(this BitmapSource bitmap, Rect extent, int utmZone, string utmNs)
        {
            if (bitmap == null)
                throw new ArgumentNullException(nameof(bitmap));

            var source = bitmap.Format == PixelFormats.Bgra32 ? bitmap : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
            int columns = source.PixelWidth, rows = source.PixelHeight;
            var pixels = new byte[columns * rows * 4];
            source.CopyPixels(pixels, columns * 4, 0);

            const double nullValue = -1;
            var grid = new double[columns, rows];
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    int i = (row * columns + col) * 4;
                    uint argb = (uint)pixels[i + 3] << 24 | (uint)pixels[i + 2] << 16 | (uint)pixels[i + 1] << 8 | pixels[i];
                    grid[col, row] = pixels[i + 3] == 0 ? nullValue : argb;
                }
            }

            var raster = new RasterStoreFast(RasterDataTypes.ARGBBYTE, "Image")
            {
                Envelope = extent,
                NullValue = nullValue,
                UTMZone = utmZone,
                UTMNS = utmNs,
            };
            raster.Grid = grid;
            return raster;
        }
    }
}
