// Part of the DotSpatial.Data stand-in (DotSpatial package, not served): writes a feature set in the ESRI
// shapefile format (main file, index, dBASE attribute table and projection file).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CommonLib.HelperCode;
using DotSpatial.Topology;

namespace DotSpatial.Data
{
    internal static class ShapefileWriter
    {
        private const int NullShape = 0;
        private const int PointShape = 1;
        private const int PolyLineShape = 3;
        private const int PolygonShape = 5;
        private const int PointZShape = 11;
        private const int PolyLineZShape = 13;
        private const int PolygonZShape = 15;

        private class Part
        {
            public List<Coordinate> Points;
        }

        public static void Write(FeatureSet featureSet, string shpFile)
        {
            bool hasZ = featureSet.CoordinateType == CoordinateType.Z;
            var featureType = featureSet.FeatureType;
            int shapeType;
            switch (featureType)
            {
                case FeatureType.Point:
                    shapeType = hasZ ? PointZShape : PointShape;
                    break;
                case FeatureType.Line:
                    shapeType = hasZ ? PolyLineZShape : PolyLineShape;
                    break;
                case FeatureType.Polygon:
                    shapeType = hasZ ? PolygonZShape : PolygonShape;
                    break;
                default:
                    // Feature types other than point, line and polygon throw here, including
                    // MultiPoint, whereas DotSpatial also saves MultiPoint feature sets as
                    // shapefiles.
                    throw new NotSupportedException("Shapefiles of feature type " + featureType + " are not supported.");
            }

            var records = new List<byte[]>();
            var allPoints = new List<Coordinate>();
            foreach (var feature in featureSet.Features)
            {
                var parts = getParts(feature.BasicGeometry);
                allPoints.AddRange(parts.SelectMany(p => p.Points));
                records.Add(shapeType == PointShape || shapeType == PointZShape
                    ? pointRecord(shapeType, parts)
                    : multiPartRecord(shapeType, parts));
            }

            double[] box = bounds(allPoints);
            double[] zRange = zBounds(allPoints);

            int shpLength = 100 + records.Sum(r => 8 + r.Length);
            int shxLength = 100 + 8 * records.Count;

            using (var shp = new BinaryWriter(File.Create(shpFile)))
            using (var shx = new BinaryWriter(File.Create(Path.ChangeExtension(shpFile, ".shx"))))
            {
                writeHeader(shp, shpLength, shapeType, box, zRange);
                writeHeader(shx, shxLength, shapeType, box, zRange);
                int offset = 100;
                for (int i = 0; i < records.Count; i++)
                {
                    writeBigEndian(shp, i + 1);
                    writeBigEndian(shp, records[i].Length / 2);
                    shp.Write(records[i]);

                    writeBigEndian(shx, offset / 2);
                    writeBigEndian(shx, records[i].Length / 2);
                    offset += 8 + records[i].Length;
                }
            }

            writeDbf(featureSet, Path.ChangeExtension(shpFile, ".dbf"));

            string prjFile = Path.ChangeExtension(shpFile, ".prj");
            string wkt = featureSet.Projection?.ToEsriString();
            if (!string.IsNullOrEmpty(wkt))
                File.WriteAllText(prjFile, wkt, Encoding.ASCII);
            else if (File.Exists(prjFile))
                File.Delete(prjFile);
        }

        /// <summary>
        /// The parts of a geometry; polygon shells turn clockwise, as the format asks.
        /// </summary>
        private static List<Part> getParts(IBasicGeometry geometry)
        {
            var parts = new List<Part>();
            // Any other kind of geometry, such as a MultiLineString, gives no parts and is written
            // as a null shape, whereas DotSpatial writes multi-line strings as multi-part
            // polylines.
            switch (geometry)
            {
                case Topology.Polygon polygon:
                    // Only the shell is written, so a polygon's holes are dropped, whereas
                    // DotSpatial writes each hole as a further ring.
                    parts.Add(new Part { Points = clockwise(polygon.Shell) });
                    break;
                case MultiPolygon multiPolygon:
                    foreach (var member in multiPolygon.Polygons)
                        parts.AddRange(getParts(member));
                    break;
                case LineString lineString:
                    parts.Add(new Part { Points = lineString.Coordinates.ToList() });
                    break;
                case Topology.Point point:
                    parts.Add(new Part { Points = new List<Coordinate> { point.Coordinate } });
                    break;
            }
            return parts;
        }

        private static List<Coordinate> clockwise(IList<Coordinate> ring)
        {
            var points = ring.ToList();
            double area2 = 0;
            for (int i = 0; i < points.Count - 1; i++)
                area2 += points[i].X * points[i + 1].Y - points[i + 1].X * points[i].Y;
            // A positive signed area is counter-clockwise.
            if (area2 > 0)
                points.Reverse();
            return points;
        }

        private static byte[] pointRecord(int shapeType, List<Part> parts)
        {
            var point = parts.SelectMany(p => p.Points).FirstOrDefault();
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                if (point == null)
                {
                    writer.Write(NullShape);
                }
                else
                {
                    writer.Write(shapeType);
                    writer.Write(point.X);
                    writer.Write(point.Y);
                    if (shapeType == PointZShape)
                    {
                        writer.Write(zOf(point));
                        writer.Write(0.0);
                    }
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        private static byte[] multiPartRecord(int shapeType, List<Part> parts)
        {
            var points = parts.SelectMany(p => p.Points).ToList();
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                if (points.Count == 0)
                {
                    writer.Write(NullShape);
                    writer.Flush();
                    return stream.ToArray();
                }

                writer.Write(shapeType);
                foreach (var value in bounds(points))
                    writer.Write(value);
                writer.Write(parts.Count);
                writer.Write(points.Count);
                int start = 0;
                foreach (var part in parts)
                {
                    writer.Write(start);
                    start += part.Points.Count;
                }
                foreach (var point in points)
                {
                    writer.Write(point.X);
                    writer.Write(point.Y);
                }
                if (shapeType == PolyLineZShape || shapeType == PolygonZShape)
                {
                    double[] zRange = zBounds(points);
                    writer.Write(zRange[0]);
                    writer.Write(zRange[1]);
                    foreach (var point in points)
                        writer.Write(zOf(point));
                    writer.Write(0.0);
                    writer.Write(0.0);
                    foreach (var point in points)
                        writer.Write(0.0);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        private static double zOf(Coordinate point) => double.IsNaN(point.Z) ? 0 : point.Z;

        private static double[] bounds(List<Coordinate> points)
        {
            if (points.Count == 0)
                return new double[4];
            return new[] { points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y) };
        }

        private static double[] zBounds(List<Coordinate> points)
        {
            if (points.Count == 0)
                return new double[2];
            return new[] { points.Min(zOf), points.Max(zOf) };
        }

        private static void writeHeader(BinaryWriter writer, int fileLengthBytes, int shapeType, double[] box, double[] zRange)
        {
            writeBigEndian(writer, 9994);
            for (int i = 0; i < 5; i++)
                writeBigEndian(writer, 0);
            writeBigEndian(writer, fileLengthBytes / 2);
            writer.Write(1000);
            writer.Write(shapeType);
            foreach (var value in box)
                writer.Write(value);
            writer.Write(zRange[0]);
            writer.Write(zRange[1]);
            writer.Write(0.0);
            writer.Write(0.0);
        }

        private static void writeBigEndian(BinaryWriter writer, int value)
        {
            writer.Write((byte)(value >> 24));
            writer.Write((byte)(value >> 16));
            writer.Write((byte)(value >> 8));
            writer.Write((byte)value);
        }

        private class DbfField
        {
            public string Name;
            public char Type;
            public int Length;
            public int Decimals;
        }

        /// <summary>
        /// Writes the attribute table as dBASE III: text as C, whole numbers as N with no decimals,
        /// other numbers as N with 8 decimals, booleans as L and dates as D. Text is UTF-8, named in a
        /// .cpg file.
        /// </summary>
        private static void writeDbf(FeatureSet featureSet, string dbfFile)
        {
            var table = featureSet.DataTable;
            var encoding = Encoding.UTF8;
            var fields = new List<DbfField>();
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn column in table.Columns)
            {
                var field = new DbfField { Name = uniqueName(column.ColumnName, usedNames) };
                var type = column.DataType;
                if (type == typeof(bool))
                {
                    field.Type = 'L';
                    field.Length = 1;
                }
                else if (type == typeof(DateTime))
                {
                    field.Type = 'D';
                    field.Length = 8;
                }
                else if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) || type == typeof(uint) || type == typeof(ushort))
                {
                    field.Type = 'N';
                    field.Length = 18;
                }
                else if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
                {
                    field.Type = 'N';
                    field.Length = 24;
                    field.Decimals = 8;
                }
                else
                {
                    field.Type = 'C';
                    int longest = 1;
                    foreach (DataRow row in table.Rows)
                    {
                        var value = row[column];
                        if (value != null && value != DBNull.Value)
                            longest = Math.Max(longest, encoding.GetByteCount(Convert.ToString(value, CultureInfo.InvariantCulture)));
                    }
                    field.Length = Math.Min(254, longest);
                }
                fields.Add(field);
            }

            // A table must have a field; without columns the features are numbered in an FID field.
            bool fidOnly = fields.Count == 0;
            if (fidOnly)
            {
                fields.Add(new DbfField { Name = "FID", Type = 'N', Length = 18 });
            }

            int recordLength = 1 + fields.Sum(f => f.Length);
            int headerLength = 32 + 32 * fields.Count + 1;
            var today = DateTime.Today;

            using (var writer = new BinaryWriter(File.Create(dbfFile)))
            {
                writer.Write((byte)0x03);
                writer.Write((byte)(today.Year - 1900));
                writer.Write((byte)today.Month);
                writer.Write((byte)today.Day);
                writer.Write(table.Rows.Count);
                writer.Write((short)headerLength);
                writer.Write((short)recordLength);
                writer.Write(new byte[20]);

                foreach (var field in fields)
                {
                    var name = new byte[11];
                    Encoding.ASCII.GetBytes(field.Name, 0, field.Name.Length, name, 0);
                    writer.Write(name);
                    writer.Write((byte)field.Type);
                    writer.Write(new byte[4]);
                    writer.Write((byte)field.Length);
                    writer.Write((byte)field.Decimals);
                    writer.Write(new byte[14]);
                }
                writer.Write((byte)0x0D);

                for (int r = 0; r < table.Rows.Count; r++)
                {
                    writer.Write((byte)' ');
                    for (int i = 0; i < fields.Count; i++)
                        writer.Write(fieldBytes(fields[i], fidOnly ? r : table.Rows[r][i], encoding));
                }
                writer.Write((byte)0x1A);
            }

            File.WriteAllText(Path.ChangeExtension(dbfFile, ".cpg"), "UTF-8", Encoding.ASCII);
        }

        private static string uniqueName(string columnName, HashSet<string> usedNames)
        {
            var ascii = new string((columnName ?? "FIELD").Select(c => c < 128 && (char.IsLetterOrDigit(c) || c == '_') ? c : '_').ToArray());
            if (ascii.Length == 0)
                ascii = "FIELD";
            string name = ascii.Length > 10 ? ascii.Substring(0, 10) : ascii;
            for (int n = 1; usedNames.Contains(name); n++)
            {
                string suffix = n.ToString(CultureInfo.InvariantCulture);
                name = (ascii.Length > 10 - suffix.Length ? ascii.Substring(0, 10 - suffix.Length) : ascii) + suffix;
            }
            usedNames.Add(name);
            return name;
        }

        private static byte[] fieldBytes(DbfField field, object value, Encoding encoding)
        {
            var bytes = new byte[field.Length];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = (byte)' ';
            if (value == null || value == DBNull.Value)
                return bytes;

            string text;
            switch (field.Type)
            {
                case 'L':
                    text = (bool)value ? "T" : "F";
                    break;
                case 'D':
                    text = ((DateTime)value).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                    break;
                case 'N':
                    text = field.Decimals == 0
                        ? Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)
                        : Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("F" + field.Decimals, CultureInfo.InvariantCulture);
                    if (text.Length > field.Length)
                        text = new string('*', field.Length);
                    // Numbers are right-aligned.
                    text = text.PadLeft(field.Length);
                    break;
                default:
                    text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    break;
            }

            var encoded = encoding.GetBytes(text);
            int count = Math.Min(encoded.Length, field.Length);
            // Text is cut on a whole character so a multi-byte character is never split.
            while (field.Type == 'C' && count < encoded.Length && count > 0 && (encoded[count] & 0xC0) == 0x80)
                count--;
            Array.Copy(encoded, bytes, count);
            return bytes;
        }
    }
}
