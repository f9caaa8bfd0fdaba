using System;
using System.IO;
using System.Text;

namespace ImportExportLib
{
    /// <summary>
    /// The public header block of a LAS point cloud file (versions 1.0 to 1.4). A point's
    /// coordinates are its stored integers times the scale plus the offset.
    /// </summary>
    public class LasHeader
    {
        public byte VersionMajor { get; private set; }

        public byte VersionMinor { get; private set; }

        public ushort HeaderSize { get; private set; }

        public uint OffsetToPointData { get; private set; }

        /// <summary>
        /// 0 to 10; the top bits set mark a compressed (LAZ) file.
        /// </summary>
        public byte PointDataFormat { get; private set; }

        public ushort PointDataRecordLength { get; private set; }

        public ulong PointCount { get; private set; }

        public double ScaleX { get; private set; }
        public double ScaleY { get; private set; }
        public double ScaleZ { get; private set; }

        public double OffsetX { get; private set; }
        public double OffsetY { get; private set; }
        public double OffsetZ { get; private set; }

        public double MinX { get; private set; }
        public double MaxX { get; private set; }
        public double MinY { get; private set; }
        public double MaxY { get; private set; }
        public double MinZ { get; private set; }
        public double MaxZ { get; private set; }

        public bool IsCompressed => (PointDataFormat & 0xC0) != 0;

        /// <summary>
        /// Reads the header from the start of the stream; throws FormatException when the stream
        /// doesn't start with "LASF".
        /// </summary>
        public static LasHeader Read(BinaryReader reader)
        {
            var signature = Encoding.ASCII.GetString(reader.ReadBytes(4));
            if (signature != "LASF")
                throw new FormatException("LASF");

            var header = new LasHeader();
            reader.BaseStream.Position = 24;
            header.VersionMajor = reader.ReadByte();
            header.VersionMinor = reader.ReadByte();
            reader.BaseStream.Position = 94;
            header.HeaderSize = reader.ReadUInt16();
            header.OffsetToPointData = reader.ReadUInt32();
            reader.ReadUInt32(); // number of variable length records
            header.PointDataFormat = reader.ReadByte();
            header.PointDataRecordLength = reader.ReadUInt16();
            uint legacyPointCount = reader.ReadUInt32();
            reader.BaseStream.Position = 131;
            header.ScaleX = reader.ReadDouble();
            header.ScaleY = reader.ReadDouble();
            header.ScaleZ = reader.ReadDouble();
            header.OffsetX = reader.ReadDouble();
            header.OffsetY = reader.ReadDouble();
            header.OffsetZ = reader.ReadDouble();
            header.MaxX = reader.ReadDouble();
            header.MinX = reader.ReadDouble();
            header.MaxY = reader.ReadDouble();
            header.MinY = reader.ReadDouble();
            header.MaxZ = reader.ReadDouble();
            header.MinZ = reader.ReadDouble();

            header.PointCount = legacyPointCount;
            // LAS 1.4 keeps a 64-bit count after the extended variable length record fields.
            if (header.VersionMajor == 1 && header.VersionMinor >= 4 && header.HeaderSize >= 255)
            {
                reader.BaseStream.Position = 247;
                ulong count = reader.ReadUInt64();
                if (count > 0)
                    header.PointCount = count;
            }
            return header;
        }
    }
}
