using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using System.Xml.Serialization;
using g3;

namespace MapLib
{
    /// <summary>
    /// The saved form of an elevation grid: the grid ([column, row], row 0 north) with the UTM
    /// position of its south-west corner, its square cell size and its null value. XML and data
    /// contract serialisation write the grid as GridString, compressed binary or readable text as
    /// GridStringFormat says.
    /// </summary>
    [Serializable]
    [DataContract]
    public class SerializableGridLayer
    {
        public enum GridStringFormats
        {
            Binary,
            Text
        }

        /// <summary>
        /// A grid that could not be written to or read from its grid string.
        /// </summary>
        public class GridSerializerException : Exception
        {
            public GridSerializerException(string message, SerializableGridLayer serializableGridLayer, Exception innerException = null)
                : base(message, innerException)
            {
                SerializableGridLayer = serializableGridLayer;
            }

            public SerializableGridLayer SerializableGridLayer { get; }
        }

        private double[,] _grid;
        // The corner is kept as numbers, so the class loads where WPF's Point is not at hand.
        private double _originX;
        private double _originY;
        [NonSerialized]
        private DataStatistics _stats;

        /// <summary>
        /// Setting the grid, even to the same array, drops the statistics so they are worked out
        /// again.
        /// </summary>
        [XmlIgnore]
        public double[,] Grid
        {
            get { return _grid; }
            set
            {
                _grid = value;
                _stats = null;
            }
        }

        /// <summary>
        /// South-west corner in UTM.
        /// </summary>
        [DataMember]
        public Point Origin
        {
            get { return new Point(_originX, _originY); }
            set
            {
                _originX = value.X;
                _originY = value.Y;
            }
        }

        [DataMember]
        public double PixelSize { get; set; }

        [DataMember]
        public double NullValue { get; set; }

        [DataMember]
        public int UtmZone { get; set; }

        [DataMember]
        public string UtmNS { get; set; }

        [DataMember]
        public GridStringFormats GridStringFormat { get; set; }

        /// <summary>
        /// The grid as a string. Binary: Base64 of the GZip-compressed column count, row count and
        /// cells (little-endian, row by row from the north, west to east). Text: the column and
        /// row counts on the first line, then one line per row of invariant-culture numbers.
        /// Reading tells the two apart by the whitespace only the text form has.
        /// </summary>
        [DataMember]
        public string GridString
        {
            get { return encode(); }
            set { Grid = decode(value); }
        }

        [XmlIgnore]
        public Rect Envelope => new Rect(Origin.X, Origin.Y, (_grid?.GetLength(0) ?? 0) * PixelSize, (_grid?.GetLength(1) ?? 0) * PixelSize);

        /// <summary>
        /// Statistics of the non-null cells, worked out when first read after the grid is set.
        /// </summary>
        [XmlIgnore]
        public DataStatistics Stats
        {
            get
            {
                var stats = _stats;
                if (stats == null && _grid != null)
                {
                    stats = new DataStatistics(_grid, NullValue);
                    _stats = stats;
                }
                return stats;
            }
        }

        /// <summary>
        /// The grid as a triangle mesh with a vertex at the centre of each non-null cell; the
        /// vertices are relative to the returned offset, the centre of the south-west cell.
        /// </summary>
        public (DMesh3 mesh, Point offset) ToMesh()
        {
            var envelope = Envelope;
            var half = PixelSize / 2;
            var cellCentres = new Rect(envelope.X + half, envelope.Y + half,
                Math.Max(0, envelope.Width - PixelSize), Math.Max(0, envelope.Height - PixelSize));
            return MeshHelpers.ToMesh(_grid, cellCentres, NullValue);
        }

        /// <summary>
        /// A copy with its own copy of the grid.
        /// </summary>
        public SerializableGridLayer Clone()
        {
            return new SerializableGridLayer
            {
                Grid = (double[,])_grid?.Clone(),
                Origin = Origin,
                PixelSize = PixelSize,
                NullValue = NullValue,
                UtmZone = UtmZone,
                UtmNS = UtmNS,
                GridStringFormat = GridStringFormat,
            };
        }

        /// <summary>
        /// The grid over the same origin with cells of newPixelSize, enough of them to cover the
        /// old extent; each new cell takes the bilinear value of the old cells at its centre (see
        /// RasterMorphs.GetRasterValueClosestQuad), null where that is null.
        /// </summary>
        public SerializableGridLayer Resample(double newPixelSize, string rasterName = "Serialized Grid")
        {
            if (!(newPixelSize > 0))
                throw new ArgumentOutOfRangeException(nameof(newPixelSize), "The cell size must be above zero.");
            var source = this.ToRasterStore(rasterName);
            var envelope = Envelope;
            int columns = Math.Max(1, (int)Math.Ceiling(envelope.Width / newPixelSize - 1e-9));
            int rows = Math.Max(1, (int)Math.Ceiling(envelope.Height / newPixelSize - 1e-9));
            double north = envelope.Y + rows * newPixelSize;
            var grid = new double[columns, rows];
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    var centre = new Point(envelope.X + (x + 0.5) * newPixelSize, north - (y + 0.5) * newPixelSize);
                    grid[x, y] = source.GetRasterValueClosestQuad(centre);
                }
            }
            var result = Clone();
            result.Grid = grid;
            result.PixelSize = newPixelSize;
            return result;
        }

        private string encode()
        {
            if (_grid == null)
                return null;
            try
            {
                int columns = _grid.GetLength(0);
                int rows = _grid.GetLength(1);
                if (GridStringFormat == GridStringFormats.Text)
                {
                    var text = new StringBuilder();
                    text.Append(columns.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(rows.ToString(CultureInfo.InvariantCulture));
                    for (int y = 0; y < rows; y++)
                    {
                        text.Append('\n');
                        for (int x = 0; x < columns; x++)
                        {
                            if (x > 0)
                                text.Append(' ');
                            text.Append(_grid[x, y].ToString("R", CultureInfo.InvariantCulture));
                        }
                    }
                    return text.ToString();
                }

                using (var memory = new MemoryStream())
                {
                    using (var zip = new GZipStream(memory, CompressionLevel.Fastest, true))
                    using (var writer = new BinaryWriter(zip))
                    {
                        writer.Write(columns);
                        writer.Write(rows);
                        for (int y = 0; y < rows; y++)
                            for (int x = 0; x < columns; x++)
                                writer.Write(_grid[x, y]);
                    }
                    return Convert.ToBase64String(memory.ToArray());
                }
            }
            catch (Exception e) when (!(e is GridSerializerException))
            {
                throw new GridSerializerException("The grid could not be written.", this, e);
            }
        }

        private double[,] decode(string gridString)
        {
            if (gridString == null)
                return null;
            try
            {
                if (gridString.IndexOfAny(new[] { ' ', '\n', '\r', '\t' }) >= 0)
                    return decodeText(gridString);

                using (var memory = new MemoryStream(Convert.FromBase64String(gridString)))
                using (var zip = new GZipStream(memory, CompressionMode.Decompress))
                using (var reader = new BinaryReader(zip))
                {
                    int columns = reader.ReadInt32();
                    int rows = reader.ReadInt32();
                    checkSize(columns, rows);
                    var grid = new double[columns, rows];
                    for (int y = 0; y < rows; y++)
                        for (int x = 0; x < columns; x++)
                            grid[x, y] = reader.ReadDouble();
                    return grid;
                }
            }
            catch (Exception e) when (!(e is GridSerializerException))
            {
                throw new GridSerializerException("The grid could not be read.", this, e);
            }
        }

        private double[,] decodeText(string gridString)
        {
            var lines = gridString.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var size = lines[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            int columns = int.Parse(size[0], CultureInfo.InvariantCulture);
            int rows = int.Parse(size[1], CultureInfo.InvariantCulture);
            checkSize(columns, rows);
            if (lines.Length - 1 != rows)
                throw new GridSerializerException("The grid text holds " + (lines.Length - 1) + " rows instead of " + rows + ".", this);
            var grid = new double[columns, rows];
            for (int y = 0; y < rows; y++)
            {
                var values = lines[y + 1].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (values.Length != columns)
                    throw new GridSerializerException("Row " + y + " of the grid text holds " + values.Length + " values instead of " + columns + ".", this);
                for (int x = 0; x < columns; x++)
                    grid[x, y] = double.Parse(values[x], NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return grid;
        }

        private void checkSize(int columns, int rows)
        {
            if (columns < 0 || rows < 0)
                throw new GridSerializerException("The grid size " + columns + " x " + rows + " is not possible.", this);
        }
    }
}
