using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using ImportExportLib.DotGPS.HelperCode;
using ImportExportLib.DotGPS.Trimble;
using MapLib;

namespace ImportExportLib
{
    /// <summary>
    /// Writes a Trimble FieldLevel II control file (.gps, for FMX/TMX displays): the design and
    /// cut/fill surfaces resampled onto one grid laid from the master bench (MB) along the row
    /// direction, as signed 16-bit millimetres (two bytes a cell), with the extra benchmarks and
    /// the guide polylines. DotGpsFileWriter gives the byte layout.
    /// </summary>
    public class FieldLevelII_DotGPS_TMX_Export
    {
        /// <summary>
        /// The most cells a file may hold unless the display may exceed the storage size (FLII).
        /// </summary>
        public const long MAX_STORAGE_CELLS = 500000;

        /// <summary>
        /// A cell with no value.
        /// </summary>
        public const short NULL_CELL = short.MinValue;

        /// <summary>
        /// Why the last Export returned false.
        /// </summary>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Writes the file from rasters[0] (design) and rasters[1] (cut/fill), both in the same UTM
        /// zone, at the design raster's cell size; mbPoint is the master bench in UTM. False, with
        /// ErrorMessage set, when a surface is missing, the grid is larger than MAX_STORAGE_CELLS
        /// (unless canExceedMaxStorageSize), a height does not fit 16-bit millimetres, or writing
        /// fails.
        /// </summary>
        public bool Export(string filename, RasterStoreFast[] rasters, PointLabel mbPoint, bool canExceedMaxStorageSize,
            List<List<Point>> regionPolylines, List<PointLabel> benchmarks, double rowDirectionDegrees = 0)
        {
            ErrorMessage = null;
            var design = rasters?.Length > 0 ? rasters[0] : null;
            var cutFill = rasters?.Length > 1 ? rasters[1] : null;
            if (design?.GetGrid() == null || cutFill?.GetGrid() == null)
            {
                ErrorMessage = "A FieldLevel II file needs a design and a cut/fill surface.";
                return false;
            }
            if (mbPoint?.Position == null)
            {
                ErrorMessage = "A FieldLevel II file needs a master bench (MB).";
                return false;
            }

            try
            {
                var spec = findEnclosingEnvelope(design, cutFill, design.CellWidth, mbPoint.Position, rowDirectionDegrees);
                if (!canExceedMaxStorageSize && spec.getSize() > MAX_STORAGE_CELLS)
                {
                    ErrorMessage = "The control file would hold " + spec.getSize().ToString("N0") + " cells, more than the "
                        + MAX_STORAGE_CELLS.ToString("N0") + " the display can store. Increase the pixel size or export a smaller region.";
                    return false;
                }

                var (_, _, designData) = sample(design, spec, false, out var designFits);
                var (_, _, cutFillData) = sample(cutFill, spec, true, out var cutFillFits);
                if (!designFits || !cutFillFits)
                {
                    ErrorMessage = "Some heights are more than 32.767 m from the MB height (or cut/fill is more than 32.767 m), "
                        + "which a FieldLevel II file cannot hold.";
                    return false;
                }

                var bench = mbPoint.Position;
                double latitude = 0, longitude = 0;
                CoordsConvert.IUTM2LatLon(bench.Y, bench.X, spec.UtmZone + (spec.UtmNs ?? "N"), ref latitude, ref longitude);
                DotGpsFileWriter.Write(filename, spec, latitude, longitude, designData, cutFillData,
                    benchmarks ?? new List<PointLabel>(), regionPolylines ?? new List<List<Point>>());
                return true;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// The smallest grid of pixelSize cells, turned by rowDirectionDegrees and with the master
        /// bench on a node, that holds every cell with a value of both surfaces. The bench is given
        /// as longitude (X), latitude (Y) and elevation (Z), and placed in the design raster's UTM
        /// zone.
        /// </summary>
        public static TrimbleGrid FindEnclosingEnvelope(RasterStoreFast design, RasterStoreFast cutFill, double pixelSize,
            XYZPoint masterBenchLocation, double rowDirectionDegrees)
        {
            var utm = CoordsConvert.ConvertLlToUtm(new Point(masterBenchLocation.X, masterBenchLocation.Y), design.UTMZone, design.UTMNS);
            return findEnclosingEnvelope(design, cutFill, pixelSize, new XYZPoint(utm.X, utm.Y, masterBenchLocation.Z), rowDirectionDegrees);
        }

        /// <summary>
        /// The raster resampled onto the grid: the grid as placed, its bottom-left corner (the A
        /// point of the row bearing) and the cells from the bottom row up, in millimetres; NULL_CELL
        /// where the raster holds no value. valuesAreRelative is true for cut/fill, whose values are
        /// written as they are; other heights are written relative to the MB elevation. Values beyond
        /// 16 bits are clamped.
        /// </summary>
        public static (TrimbleGrid Bottom, XYZPoint BearingA, short[] data) GetDotGpsGridFromUtmGrid(RasterStoreFast raster, TrimbleGrid specs,
            bool valuesAreRelative)
        {
            return sample(raster, specs, valuesAreRelative, out _);
        }

        private static TrimbleGrid findEnclosingEnvelope(RasterStoreFast design, RasterStoreFast cutFill, double pixelSize, XYZPoint benchUtm,
            double rowDirectionDegrees)
        {
            var spec = new TrimbleGrid
            {
                UtmZone = design.UTMZone,
                UtmNs = design.UTMNS,
                BenchEasting = benchUtm.X,
                BenchNorthing = benchUtm.Y,
                BenchElevation = benchUtm.Z,
                RowDirectionDegrees = rowDirectionDegrees,
                PixelSize = pixelSize,
            };
            var (along, up) = spec.Axes();
            double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
            foreach (var raster in new[] { design, cutFill })
            {
                var grid = raster?.GetGrid();
                if (grid == null)
                {
                    continue;
                }
                double west = raster.Envelope.X, north = raster.Envelope.Y + raster.Envelope.Height;
                for (int x = 0; x < raster.ColumnCount; x++)
                {
                    for (int y = 0; y < raster.RowCount; y++)
                    {
                        if (grid[x, y] == raster.NullValue || double.IsNaN(grid[x, y]))
                        {
                            continue;
                        }
                        // The four corners of the cell, relative to the bench, in grid axes.
                        for (int corner = 0; corner < 4; corner++)
                        {
                            double e = west + (x + corner % 2) * raster.CellWidth - benchUtm.X;
                            double n = north - (y + corner / 2) * raster.CellHeight - benchUtm.Y;
                            double u = e * along.e + n * along.n, v = e * up.e + n * up.n;
                            minU = Math.Min(minU, u);
                            maxU = Math.Max(maxU, u);
                            minV = Math.Min(minV, v);
                            maxV = Math.Max(maxV, v);
                        }
                    }
                }
            }

            if (minU > maxU)
            {
                // No cell holds a value: an empty grid at the bench.
                spec.OriginEasting = benchUtm.X;
                spec.OriginNorthing = benchUtm.Y;
                return spec;
            }

            // Whole cells from the bench; a small tolerance keeps exact edges from adding a cell.
            const double tolerance = 1e-6;
            double u0 = Math.Floor(minU / pixelSize + tolerance), u1 = Math.Ceiling(maxU / pixelSize - tolerance);
            double v0 = Math.Floor(minV / pixelSize + tolerance), v1 = Math.Ceiling(maxV / pixelSize - tolerance);
            spec.Columns = (int)(u1 - u0);
            spec.Rows = (int)(v1 - v0);
            spec.OriginEasting = benchUtm.X + pixelSize * (u0 * along.e + v0 * up.e);
            spec.OriginNorthing = benchUtm.Y + pixelSize * (u0 * along.n + v0 * up.n);
            return spec;
        }

        private static (TrimbleGrid, XYZPoint, short[]) sample(RasterStoreFast raster, TrimbleGrid spec, bool valuesAreRelative, out bool allFit)
        {
            allFit = true;
            var data = new short[spec.getSize()];
            var grid = raster.GetGrid();
            for (int row = 0; row < spec.Rows; row++)
            {
                for (int column = 0; column < spec.Columns; column++)
                {
                    var (e, n) = spec.ToUtm(column + 0.5, row + 0.5);
                    var z = RasterMorphs.GetRasterValue(grid, raster.Envelope, raster.NullValue, e, n);
                    short cell = NULL_CELL;
                    if (z != raster.NullValue && !double.IsNaN(z))
                    {
                        var millimetres = Math.Round((valuesAreRelative ? z : z - spec.BenchElevation) * 1000);
                        if (millimetres > short.MaxValue || millimetres <= short.MinValue)
                        {
                            allFit = false;
                        }
                        cell = (short)Math.Max(short.MinValue + 1, Math.Min(short.MaxValue, millimetres));
                    }
                    data[row * spec.Columns + column] = cell;
                }
            }
            return (spec, new XYZPoint(spec.OriginEasting, spec.OriginNorthing, 0), data);
        }
    }
}
