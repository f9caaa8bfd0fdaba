/*
 * Imports a LAS point cloud as a ground surface raster. Scan reads only the header. Import checks
 * compression, the UTM zone, the pixel size and the grid size, then sizes a SurfaceFromPoints from
 * the header's bounds and fills it through ReadPoints. ReadPoints opens its own buffered reader
 * and makes two passes with forEachRecord: the first looks for ground, and the second hands each
 * chosen point, scaled and offset, to the callback. Reading reports progress up to 80, and
 * progress is then set to 90 before the raster is built as one EG layer.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using CommonLib.HelperCode;
using MapLib;
using MapLib.SurfaceCreation;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    /// <summary>
    /// Imports a LAS point cloud as a surface: the points are gridded at the chosen pixel size.
    /// When the file classifies any point as ground (class 2), only ground points are used; points
    /// classed as noise (7 and 18) or flagged withheld never are. The coordinates are taken to be
    /// in the import's UTM zone.
    /// </summary>
    public class LAS_Import : ImportBase, IImportSingleFile, ICanScan, IImportWithPixelSize, IImportNeedsUserInput
    {
        /// <summary>
        /// Larger grids are refused rather than run out of memory.
        /// </summary>
        public const long MaxCells = 100_000_000;

        private const int GroundClass = 2;

        /// <summary>
        /// Import refuses zero or negative values, so this default keeps a fresh importer usable.
        /// </summary>
        private double _pixelSize = 1;

        public override string Name => _("LAS point cloud");

        public override string Description => _("A point cloud in the LAS format, gridded into a surface");

        public string Extension => ".las";

        public string FileDialogFilter => _("LAS files") + " (*.las)|*.las";

        public static string NotALasFileMessage => _("This file is not a LAS point cloud.");

        public static string CompressedMessage => _("Compressed LAZ point clouds can't be read. Please decompress it to a LAS file first.");

        public double PixelSize
        {
            get => _pixelSize;
            set => setValue(ref _pixelSize, value);
        }

        /// <summary>
        /// Returns null when the header looks importable, otherwise a message to show. The UTM
        /// zone, the pixel size and the grid size are checked only by Import.
        /// </summary>
        public string Scan(string filename, CancellationToken cancellationToken)
        {
            LasHeader header;
            try
            {
                // A wrong signature gives FormatException and a file shorter than the header gives
                // EndOfStreamException; other I/O exceptions are not caught.
                header = ReadHeader(filename);
            }
            catch (Exception ex) when (ex is FormatException || ex is EndOfStreamException)
            {
                return NotALasFileMessage;
            }
            if (header.IsCompressed)
                return CompressedMessage;
            if (header.PointCount == 0)
                return _("The point cloud holds no points.");
            return null;
        }

        public override ImportResults Import(string filename, ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken)
        {
            LasHeader header;
            try
            {
                header = ReadHeader(filename);
            }
            catch (Exception ex) when (ex is FormatException || ex is EndOfStreamException)
            {
                return ImportResults.Error(NotALasFileMessage);
            }
            if (header.IsCompressed)
                return ImportResults.Error(CompressedMessage);
            if (!UtmManager.IsUTMZoneSet())
                return ImportResults.Error(_("Please set the project's UTM zone before importing a point cloud."));
            if (PixelSize <= 0)
                return ImportResults.Error(_("Please choose a pixel size."));
            // The check runs before the surface is constructed, so an oversized grid is never
            // allocated.
            if (SurfaceFromPoints.CellCount(header.MinX, header.MinY, header.MaxX, header.MaxY, PixelSize) > MaxCells)
                return ImportResults.Error(_("The point cloud covers too large an area for this pixel size. Please choose a larger pixel size."));

            var surface = new SurfaceFromPoints(header.MinX, header.MinY, header.MaxX, header.MaxY, PixelSize);
            try
            {
                // Compressed or too-short records surface here as FormatException and become an
                // error result; cancellation is not caught and propagates to the caller.
                ReadPoints(filename, (x, y, z) => surface.Add(x, y, z), progressChanged, cancellationToken);
            }
            catch (FormatException ex)
            {
                return ImportResults.Error(ex.Message);
            }
            var results = new ImportResults();
            // A cloud where every point is filtered out yields empty results, not an error.
            if (surface.PointCount == 0)
                return results;

            progressChanged.Report(90, _("Creating the surface"));
            var raster = surface.ToRasterStore(Path.GetFileNameWithoutExtension(filename), UtmManager.UTMZone, UtmManager.UTMNS, -9999, cancellationToken);
            results.RasterLayers.Add(new ImportRasterLayer(raster, SurfaceLayerTypesV2.EG));
            return results;
        }

        public static LasHeader ReadHeader(string filename)
        {
            using (var reader = new BinaryReader(File.OpenRead(filename)))
            {
                return LasHeader.Read(reader);
            }
        }

        /// <summary>
        /// Hands each point used for the surface to addPoint. The file is read twice when it
        /// classifies points: once to find whether any is ground.
        /// </summary>
        public static void ReadPoints(string filename, Action<double, double, double> addPoint, ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken)
        {
            // Records are read a few dozen bytes at a time and the file may be read twice, so a 64
            // KiB buffer keeps the reads cheap.
            using (var reader = new BinaryReader(new BufferedStream(File.OpenRead(filename), 1 << 16)))
            {
                var header = LasHeader.Read(reader);
                if (header.IsCompressed)
                    throw new FormatException(CompressedMessage);
                // The low six bits hold the format; IsCompressed has already tested the top two.
                int format = header.PointDataFormat & 0x3F;
                bool extended = format >= 6;
                // These are the shortest records that still hold X, Y and Z at bytes 0, 4 and 8
                // and the classification byte that forEachRecord reads.
                int minimumLength = extended ? 30 : 20;
                if (header.PointDataRecordLength < minimumLength)
                    throw new FormatException(NotALasFileMessage);

                bool anyGround = false;
                // This pass reports no progress and stops at the first non-withheld ground point,
                // so it reads the whole file only when there is no such point.
                forEachRecord(reader, header, extended, null, cancellationToken, (record, classification, withheld) =>
                {
                    if (classification == GroundClass && !withheld)
                        anyGround = true;
                    return !anyGround;
                });

                forEachRecord(reader, header, extended, progressChanged, cancellationToken, (record, classification, withheld) =>
                {
                    // With ground present, a class 1 point is skipped and a class 2 point is used;
                    // without ground, a class 1 point is used while classes 7 and 18 are still
                    // dropped.
                    bool use = !withheld && classification != 7 && classification != 18 && (!anyGround || classification == GroundClass);
                    if (use)
                    {
                        // For example, a stored X of 123456 with scale 0.01 and offset 500000
                        // gives 501234.56.
                        addPoint(BitConverter.ToInt32(record, 0) * header.ScaleX + header.OffsetX,
                                 BitConverter.ToInt32(record, 4) * header.ScaleY + header.OffsetY,
                                 BitConverter.ToInt32(record, 8) * header.ScaleZ + header.OffsetZ);
                    }
                    // Returning true keeps the second pass going through every record.
                    return true;
                });
            }
        }

        /// <summary>
        /// Reads the point records in turn until visit returns false. Classification is bits 0-4
        /// of byte 15 (formats 0-5, withheld is bit 7) or byte 16 (formats 6-10, withheld is bit 2
        /// of byte 15).
        /// </summary>
        private static void forEachRecord(BinaryReader reader, LasHeader header, bool extended, ProgressChangedEventHandler progressChanged,
            CancellationToken cancellationToken, Func<byte[], int, bool, bool> visit)
        {
            // Each pass seeks back to the first record, so the second pass starts there even when
            // the first stopped early.
            reader.BaseStream.Position = header.OffsetToPointData;
            // For 1,000,000 points this reports every 10,000 records; below 100 points it reports
            // every record.
            ulong reportEvery = Math.Max(1, header.PointCount / 100);
            for (ulong i = 0; i < header.PointCount; i++)
            {
                var record = reader.ReadBytes(header.PointDataRecordLength);
                // A truncated file ends the pass quietly, keeping the points read so far.
                if (record.Length < header.PointDataRecordLength)
                    break;
                int classification;
                bool withheld;
                if (extended)
                {
                    classification = record[16];
                    withheld = (record[15] & 0x04) != 0;
                }
                else
                {
                    classification = record[15] & 0x1F;
                    withheld = (record[15] & 0x80) != 0;
                }
                if (!visit(record, classification, withheld))
                    return;
                // Cancellation is checked only on these steps, so up to reportEvery records can go
                // by before a cancel is noticed.
                if (i % reportEvery == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // For example, record 500,000 of 1,000,000 reports 40.
                    progressChanged.Report((int)(80 * i / Math.Max(1, header.PointCount)), _("Reading points"));
                }
            }
        }
    }
}
