/*
 * Parses a shapefile's main file and its dBASE attribute table with BinaryReader. The .shp header
 * is checked and its shape type read, and records follow from byte 100. Each record has a
 * big-endian header giving its content length, which ReadShapes uses to move to the next record
 * whatever readRecord consumed. Record content is little-endian and is read directly.
 * ReadAttributes finds the .dbf, and an optional .cpg naming the text encoding, by changing the
 * extension of the .shp path, and turns each field into a typed value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using CommonLib.HelperCode;

namespace ImportExportLib
{
    /// <summary>
    /// Reads the ESRI shapefile format: the shapes of the .shp file and the attribute table of the
    /// .dbf file beside it.
    /// </summary>
    internal static class ShapefileReader
    {
        /// <summary>
        /// readHeader compares the big-endian integer at the start of the file against this.
        /// </summary>
        public const int FileCode = 9994;

        /// <summary>
        /// The shape type of the .shp header; throws FormatException when the file is not a
        /// shapefile.
        /// </summary>
        public static int ReadShapeType(string shpFile)
        {
            using (var reader = new BinaryReader(File.OpenRead(shpFile)))
            {
                // Only the header is read, and no record is parsed.
                return readHeader(reader);
            }
        }

        /// <summary>
        /// One entry per record, in file order: its parts (a point record has one part of one
        /// point). Points without a Z value (types without Z) have HasZ false.
        /// </summary>
        public static List<List<List<XYZPoint>>> ReadShapes(string shpFile, out int shapeType)
        {
            var records = new List<List<List<XYZPoint>>>();
            using (var reader = new BinaryReader(File.OpenRead(shpFile)))
            {
                shapeType = readHeader(reader);
                long length = reader.BaseStream.Length;
                // readHeader leaves the position at byte 36, so this jumps past the rest of the
                // 100-byte header to the first record.
                reader.BaseStream.Position = 100;
                // Each record starts with an 8-byte header, so a trailing fragment shorter than
                // that ends the loop.
                while (reader.BaseStream.Position + 8 <= length)
                {
                    readBigEndian(reader); // record number
                    // The content length counts 16-bit words, so a value of 10 means 20 bytes.
                    long contentBytes = 2L * readBigEndian(reader);
                    long next = reader.BaseStream.Position + contentBytes;
                    records.Add(readRecord(reader));
                    // Seeking to the computed end keeps the reader aligned even when readRecord
                    // reads less than the content, as it does for an unhandled type such as 0,
                    // which gives a record with no parts.
                    reader.BaseStream.Position = next;
                }
            }
            return records;
        }

        /// <summary>
        /// The attribute table: the column names and one row of values per record (text, double,
        /// bool, DateTime or null). Empty when there is no .dbf file.
        /// </summary>
        public static (List<string> names, List<object[]> rows) ReadAttributes(string shpFile)
        {
            var names = new List<string>();
            var rows = new List<object[]>();
            string dbfFile = Path.ChangeExtension(shpFile, ".dbf");
            if (!File.Exists(dbfFile))
                return (names, rows);

            // Only a .cpg whose text is "UTF8" once trimmed, upper-cased and stripped of hyphens
            // (so "utf-8" too) switches away from Latin1.
            var encoding = Encoding.Latin1;
            string cpgFile = Path.ChangeExtension(shpFile, ".cpg");
            if (File.Exists(cpgFile) && File.ReadAllText(cpgFile).Trim().ToUpperInvariant().Replace("-", "") == "UTF8")
                encoding = Encoding.UTF8;

            using (var reader = new BinaryReader(File.OpenRead(dbfFile)))
            {
                // The fixed header is 32 bytes: 4 skipped, the record count, the header and record
                // lengths, then 20 reserved bytes.
                reader.ReadBytes(4);
                int recordCount = reader.ReadInt32();
                int headerLength = reader.ReadInt16();
                int recordLength = reader.ReadInt16();
                reader.ReadBytes(20);

                var types = new List<char>();
                var lengths = new List<int>();
                // Each 32-byte field descriptor holds a name in bytes 0 to 10, a type at 11 and a
                // width at 16. The list ends at a 0x0D byte or at the header's end.
                while (reader.BaseStream.Position + 32 <= headerLength)
                {
                    var descriptor = reader.ReadBytes(32);
                    if (descriptor[0] == 0x0D)
                        break;
                    names.Add(Encoding.ASCII.GetString(descriptor, 0, 11).TrimEnd('\0', ' '));
                    types.Add((char)descriptor[11]);
                    // Fields lie back to back in a record, so each field's offset is the running
                    // sum of these widths.
                    lengths.Add(descriptor[16]);
                }

                // Jumping to headerLength skips the terminator and any bytes after it.
                reader.BaseStream.Position = headerLength;
                for (int r = 0; r < recordCount; r++)
                {
                    var record = reader.ReadBytes(recordLength);
                    // A truncated file ends the rows early instead of throwing.
                    if (record.Length < recordLength)
                        break;
                    var row = new object[names.Count];
                    int offset = 1; // after the deletion flag
                    for (int f = 0; f < names.Count; f++)
                    {
                        // Padding is trimmed away, so an all-blank field becomes empty text and
                        // then null.
                        var text = encoding.GetString(record, offset, lengths[f]).Trim('\0', ' ');
                        row[f] = parseField(types[f], text);
                        offset += lengths[f];
                    }
                    rows.Add(row);
                }
            }
            return (names, rows);
        }

        private static object parseField(char type, string text)
        {
            // A blank field is null whatever its type.
            if (text.Length == 0)
                return null;
            switch (type)
            {
                case 'N':
                case 'F':
                    // Numbers use the invariant culture, so "1,5" fails to parse. Text that does
                    // not parse gives null instead of throwing.
                    return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : (object)null;
                case 'L':
                    // Only the first character decides: Y or T is true and N or F is false, in
                    // either case. Anything else, such as "?", gives null.
                    return "YyTt".IndexOf(text[0]) >= 0 ? true : "NnFf".IndexOf(text[0]) >= 0 ? false : (object)null;
                case 'D':
                    // A date must be exactly eight digits as year, month and day, and any other
                    // text gives null.
                    return DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? date : (object)null;
                default:
                    // Character fields and any other field type are kept as trimmed text.
                    return text;
            }
        }

        private static int readHeader(BinaryReader reader)
        {
            // A file shorter than the 100-byte header, or one that does not start with the file
            // code, is rejected.
            if (reader.BaseStream.Length < 100 || readBigEndian(reader) != FileCode)
                throw new FormatException("shp");
            // The shape type is the little-endian integer at byte 32.
            reader.BaseStream.Position = 32;
            return reader.ReadInt32();
        }

        private static List<List<XYZPoint>> readRecord(BinaryReader reader)
        {
            int type = reader.ReadInt32();
            // Types 11, 13, 15 and 18 carry Z values. Other types leave Z at 0 with HasZ false.
            // Measure values are never read, because ReadShapes seeks past them.
            bool hasZ = type == 11 || type == 13 || type == 15 || type == 18;
            var parts = new List<List<XYZPoint>>();
            switch (type)
            {
                case 1:
                case 11:
                case 21:
                    {
                        // A point record has no bounding box, only X and Y, plus Z for type 11.
                        double x = reader.ReadDouble(), y = reader.ReadDouble();
                        double z = hasZ ? reader.ReadDouble() : 0;
                        parts.Add(new List<XYZPoint> { new XYZPoint(x, y, z) { HasZ = hasZ } });
                        break;
                    }
                case 8:
                case 18:
                case 28:
                    {
                        // After the bounding box come the point count and all X/Y pairs, then the
                        // Z block for type 18.
                        reader.ReadBytes(32); // box
                        int count = reader.ReadInt32();
                        var points = readXY(reader, count, hasZ);
                        readZ(reader, points, hasZ);
                        parts.Add(points);
                        break;
                    }
                case 3:
                case 5:
                case 13:
                case 15:
                case 23:
                case 25:
                    {
                        reader.ReadBytes(32); // box
                        int partCount = reader.ReadInt32();
                        int count = reader.ReadInt32();
                        // Each part's start is an index into one shared point array, and a part
                        // ends where the next one starts, the last at count. For example, starts 0
                        // and 4 with 10 points give parts of 4 and 6 points.
                        var starts = new int[partCount];
                        for (int i = 0; i < partCount; i++)
                            starts[i] = reader.ReadInt32();
                        var points = readXY(reader, count, hasZ);
                        readZ(reader, points, hasZ);
                        for (int i = 0; i < partCount; i++)
                        {
                            int end = i + 1 < partCount ? starts[i + 1] : count;
                            parts.Add(points.GetRange(starts[i], end - starts[i]));
                        }
                        break;
                    }
            }
            return parts;
        }

        private static List<XYZPoint> readXY(BinaryReader reader, int count, bool hasZ)
        {
            var points = new List<XYZPoint>(count);
            for (int i = 0; i < count; i++)
            {
                double x = reader.ReadDouble(), y = reader.ReadDouble();
                points.Add(new XYZPoint(x, y, 0) { HasZ = hasZ });
            }
            return points;
        }

        private static void readZ(BinaryReader reader, List<XYZPoint> points, bool hasZ)
        {
            if (!hasZ)
                return;
            // The Z block follows all the X/Y pairs. It holds a minimum and maximum (16 bytes),
            // then one double per point in the same order.
            reader.ReadBytes(16); // Z range
            foreach (var point in points)
                point.Z = reader.ReadDouble();
        }

        private static int readBigEndian(BinaryReader reader)
        {
            var bytes = reader.ReadBytes(4);
            // The file code and record headers are big-endian, unlike BinaryReader's little-endian
            // reads, so the four bytes are put together with the most significant byte first.
            return (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
        }
    }
}
