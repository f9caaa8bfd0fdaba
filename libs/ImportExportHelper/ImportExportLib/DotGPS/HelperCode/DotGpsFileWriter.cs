using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using ImportExportLib.DotGPS.Trimble;
using MapLib;

namespace ImportExportLib.DotGPS.HelperCode
{
    /// <summary>
    /// The byte layout of a FieldLevel II .gps file, little-endian:
    /// "FLIIGPS" and a version byte (1); int32 UTM zone, one ASCII byte 'N' or 'S'; doubles: row
    /// direction (degrees), origin easting, origin northing, pixel size; int32 columns, rows;
    /// doubles: MB easting, northing, elevation, latitude, longitude; int16 null cell; the design
    /// cells then the cut/fill cells (int16 millimetres each, bottom row first); int32 benchmark
    /// count, each a length-prefixed UTF-8 label and doubles easting, northing, elevation; int32
    /// polyline count, each an int32 vertex count and doubles easting, northing per vertex.
    /// </summary>
    internal static class DotGpsFileWriter
    {
        public static void Write(string filename, TrimbleGrid grid, double benchLatitude, double benchLongitude, short[] design, short[] cutFill,
            List<PointLabel> benchmarks, List<List<Point>> polylines)
        {
            using (var writer = new BinaryWriter(File.Create(filename), Encoding.UTF8))
            {
                writer.Write(Encoding.ASCII.GetBytes("FLIIGPS"));
                writer.Write((byte)1);
                writer.Write(grid.UtmZone);
                writer.Write((byte)((grid.UtmNs ?? "N").Trim().ToUpperInvariant().StartsWith("S") ? 'S' : 'N'));
                writer.Write(grid.RowDirectionDegrees);
                writer.Write(grid.OriginEasting);
                writer.Write(grid.OriginNorthing);
                writer.Write(grid.PixelSize);
                writer.Write(grid.Columns);
                writer.Write(grid.Rows);
                writer.Write(grid.BenchEasting);
                writer.Write(grid.BenchNorthing);
                writer.Write(grid.BenchElevation);
                writer.Write(benchLatitude);
                writer.Write(benchLongitude);
                writer.Write(FieldLevelII_DotGPS_TMX_Export.NULL_CELL);
                foreach (var cell in design)
                {
                    writer.Write(cell);
                }
                foreach (var cell in cutFill)
                {
                    writer.Write(cell);
                }

                var withPosition = benchmarks.Where(b => b?.Position != null).ToList();
                writer.Write(withPosition.Count);
                foreach (var benchmark in withPosition)
                {
                    writer.Write(benchmark.Label ?? string.Empty);
                    writer.Write(benchmark.Position.X);
                    writer.Write(benchmark.Position.Y);
                    writer.Write(benchmark.Position.Z);
                }

                var lines = polylines.Where(p => p != null).ToList();
                writer.Write(lines.Count);
                foreach (var line in lines)
                {
                    writer.Write(line.Count);
                    foreach (var vertex in line)
                    {
                        writer.Write(vertex.X);
                        writer.Write(vertex.Y);
                    }
                }
            }
        }
    }
}
