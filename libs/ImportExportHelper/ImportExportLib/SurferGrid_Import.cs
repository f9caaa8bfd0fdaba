/*
 * Reads a Surfer grid file into a GridFileData and passes it on as a raster layer. readSignature
 * picks the reader from the first four bytes. Each reader parses its header, calls createGrid to
 * size the grid and place its cells, then feeds every node to setNode, which reverses the row
 * order and turns blank nodes into NullValue. Scan checks the signature and, when a .prj file
 * holds a zone, sets it on UtmManager; Import stops until some zone has been set. Format problems
 * surface as FormatException, whose message is what the user sees.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using CommonLib.HelperCode;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    /// <summary>
    /// Imports a surface from a Surfer grid: ASCII ("DSAA"), Surfer 6 binary ("DSBB") or Surfer 7
    /// binary ("DSRB"). Surfer grids hold values at grid nodes, the south row first; each node
    /// becomes the cell centred on it. Blanked nodes are left empty. The UTM zone comes from a .prj
    /// file beside the grid, or else from the user.
    /// </summary>
    public class SurferGrid_Import : ImportBase, IImportSingleFile, ICanScan, IImportNeedsUserInput
    {
        /// <summary>
        /// Surfer's blank value; nodes at or above it are empty.
        /// </summary>
        public const double SurferBlank = 1.70141e38;

        /// <summary>
        /// The value empty cells hold in the imported surface.
        /// </summary>
        public const double NullValue = -9999;

        /// <summary>
        /// readSurfer7 compares each of these with an Int32 read from the stream, so each must
        /// match the four tag bytes as little-endian BinaryReader combines them.
        /// </summary>
        private const int Surfer7Header = 0x42525344; // "DSRB"
        private const int Surfer7Grid = 0x44495247;   // "GRID"
        private const int Surfer7Data = 0x41544144;   // "DATA"

        public override string Name => _("Surfer grid");

        public override string Description => _("A surface saved as a Surfer grid (ASCII or binary)");

        public string Extension => ".grd";

        public string FileDialogFilter => _("Surfer grid") + " (*.grd)|*.grd";

        public static string NotASurferGridMessage => _("This file is not a Surfer grid.");

        public string Scan(string filename, CancellationToken cancellationToken)
        {
            // Only the signature is checked here; a damaged body is found later by Import.
            if (readSignature(filename) == null)
                return NotASurferGridMessage;

            // A zone found in the .prj is set now, so Import's zone check passes without asking
            // the user.
            if (ImportHelpers.TryReadUtmZoneFromPrj(filename, out int zone, out string utmNs))
            {
                UtmManager.SetUtmZone(zone, utmNs);
            }
            return null;
        }

        public override ImportResults Import(string filename, ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken)
        {
            GridFileData grid;
            // OperationCanceledException thrown by the readers is not caught here and reaches the
            // caller.
            try
            {
                grid = ReadGrid(filename, cancellationToken);
            }
            catch (Exception ex) when (ex is FormatException || ex is EndOfStreamException)
            {
                // A FormatException already carries user-facing text; a binary file that ends
                // partway through a field gives EndOfStreamException and is reported as not a
                // Surfer grid.
                return ImportResults.Error(ex is FormatException ? ex.Message : NotASurferGridMessage);
            }
            // ToRasterStore is given UtmManager, so nothing is returned until Scan or the user has
            // set a zone.
            if (!UtmManager.IsUTMZoneSet())
            {
                return ImportResults.Error(_("Please choose the UTM zone of the grid."));
            }

            progressChanged.Report(90, _("Read the grid"));
            var results = new ImportResults();
            results.RasterLayers.Add(new ImportRasterLayer(grid.ToRasterStore(filename, UtmManager), MapLib.SurfaceLayerTypesV2.EG));
            return results;
        }

        /// <summary>
        /// Reads the grid; throws FormatException, with the message shown to the user, when the
        /// file is not a Surfer grid.
        /// </summary>
        public static GridFileData ReadGrid(string filename, CancellationToken cancellationToken = default)
        {
            switch (readSignature(filename))
            {
                case "DSAA":
                    return readAscii(filename, cancellationToken);
                case "DSBB":
                    return readSurfer6(filename, cancellationToken);
                case "DSRB":
                    return readSurfer7(filename, cancellationToken);
                default:
                    throw new FormatException(NotASurferGridMessage);
            }
        }

        private static string readSignature(string filename)
        {
            var bytes = new byte[4];
            using (var stream = File.OpenRead(filename))
            {
                // A file shorter than four bytes cannot hold a signature and counts as not a
                // Surfer grid.
                if (stream.Read(bytes, 0, 4) < 4)
                    return null;
            }
            var signature = Encoding.ASCII.GetString(bytes);
            // Any other four bytes also give null, which both Scan and ReadGrid treat as not a
            // Surfer grid.
            return signature == "DSAA" || signature == "DSBB" || signature == "DSRB" ? signature : null;
        }

        private static GridFileData readAscii(string filename, CancellationToken cancellationToken)
        {
            var text = File.ReadAllText(filename);
            // A null separator array splits on any whitespace, so line breaks and runs of spaces
            // between values make no difference; the whole file is held in memory.
            var tokens = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            int index = 1; // after "DSAA"
            double next()
            {
                // Running out of tokens before rows × columns values have been read means the grid
                // is truncated.
                if (index >= tokens.Length)
                    throw new FormatException(_("The grid ends early."));
                if (!double.TryParse(tokens[index++], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    throw new FormatException(NotASurferGridMessage);
                return value;
            }

            // Counts are parsed as doubles and truncated to int, so "10.0" gives 10.
            int columns = (int)next();
            int rows = (int)next();
            double xMin = next(), xMax = next(), yMin = next(), yMax = next();
            next(); // zMin
            next(); // zMax
            var grid = createGrid(columns, rows, xMin, xMax, yMin, yMax);
            for (int row = 0; row < rows; row++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int column = 0; column < columns; column++)
                {
                    setNode(grid, column, row, next(), SurferBlank);
                }
            }
            return grid;
        }

        private static GridFileData readSurfer6(string filename, CancellationToken cancellationToken)
        {
            using (var reader = new BinaryReader(File.OpenRead(filename)))
            {
                // Skips the signature that ReadGrid has already checked.
                reader.ReadBytes(4);
                // The Surfer 6 header stores the node counts as 16-bit integers, columns first.
                int columns = reader.ReadInt16();
                int rows = reader.ReadInt16();
                double xMin = reader.ReadDouble(), xMax = reader.ReadDouble();
                double yMin = reader.ReadDouble(), yMax = reader.ReadDouble();
                reader.ReadDouble(); // zMin
                reader.ReadDouble(); // zMax
                var grid = createGrid(columns, rows, xMin, xMax, yMin, yMax);
                for (int row = 0; row < rows; row++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    for (int column = 0; column < columns; column++)
                    {
                        // Node values are 4-byte floats, widened to double before the blank test.
                        setNode(grid, column, row, reader.ReadSingle(), SurferBlank);
                    }
                }
                return grid;
            }
        }

        private static GridFileData readSurfer7(string filename, CancellationToken cancellationToken)
        {
            using (var reader = new BinaryReader(File.OpenRead(filename)))
            {
                GridFileData grid = null;
                double blank = SurferBlank;
                int columns = 0, rows = 0;
                // Each section is an Int32 tag, an Int32 byte size, then a body. The loop runs
                // only while another tag and size fit, and unknown sections are skipped by their
                // size.
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    int tag = reader.ReadInt32();
                    int size = reader.ReadInt32();
                    switch (tag)
                    {
                        case Surfer7Header:
                            reader.ReadBytes(size);
                            break;
                        case Surfer7Grid:
                            // Unlike the other two formats, rows come before columns here.
                            rows = reader.ReadInt32();
                            columns = reader.ReadInt32();
                            // This section gives the lower-left node and the node spacing, not the
                            // far bounds, so the upper bounds are rebuilt. For example, xLL 100,
                            // xSize 10 and 5 columns give xMax 140, which createGrid turns back
                            // into a cell width of 10.
                            double xLL = reader.ReadDouble(), yLL = reader.ReadDouble();
                            double xSize = reader.ReadDouble(), ySize = reader.ReadDouble();
                            reader.ReadDouble(); // zMin
                            reader.ReadDouble(); // zMax
                            reader.ReadDouble(); // rotation
                            // The file's own blank value replaces SurferBlank for this grid's
                            // nodes.
                            blank = reader.ReadDouble();
                            grid = createGrid(columns, rows, xLL, xLL + (columns - 1) * xSize, yLL, yLL + (rows - 1) * ySize);
                            // 72 bytes have been read so far (two Int32s and eight doubles); the
                            // rest of the section is skipped so the next tag is read at its start.
                            reader.ReadBytes(size - 72);
                            break;
                        case Surfer7Data:
                            // A data section that comes before any grid section has no dimensions
                            // to read into.
                            if (grid == null)
                                throw new FormatException(NotASurferGridMessage);
                            for (int row = 0; row < rows; row++)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                for (int column = 0; column < columns; column++)
                                {
                                    // Surfer 7 node values are 8-byte doubles.
                                    setNode(grid, column, row, reader.ReadDouble(), blank);
                                }
                            }
                            // The first data section ends the read, and later sections are
                            // ignored.
                            return grid;
                        default:
                            reader.ReadBytes(size);
                            break;
                    }
                }
                // Reached when the file has no data section.
                throw new FormatException(NotASurferGridMessage);
            }
        }

        /// <summary>
        /// The nodes span xMin..xMax and yMin..yMax; each becomes a cell centred on it.
        /// </summary>
        private static GridFileData createGrid(int columns, int rows, double xMin, double xMax, double yMin, double yMax)
        {
            // With fewer than two nodes or bounds that do not increase, the spacing below would
            // divide by zero or come out zero or negative.
            if (columns < 2 || rows < 2 || xMax <= xMin || yMax <= yMin)
                throw new FormatException(NotASurferGridMessage);
            // Nodes sit on cell centres, so the outer edge lies half a cell beyond the outer
            // nodes. For example, 5 columns from 100 to 140 give a width of 10 and a West of 95.
            double cellWidth = (xMax - xMin) / (columns - 1);
            double cellHeight = (yMax - yMin) / (rows - 1);
            return new GridFileData
            {
                Grid = new double[columns, rows],
                West = xMin - cellWidth / 2,
                South = yMin - cellHeight / 2,
                CellWidth = cellWidth,
                CellHeight = cellHeight,
                NullValue = NullValue,
            };
        }

        /// <summary>
        /// Surfer rows run south to north; the grid's row 0 is the north one.
        /// </summary>
        private static void setNode(GridFileData grid, int column, int surferRow, double value, double blank)
        {
            // Surfer's own blank is stored as a float in older files, so it is matched loosely.
            bool isBlank = double.IsNaN(value) || (blank >= SurferBlank * 0.9999 ? value >= SurferBlank * 0.9999 : value == blank);
            // NaN is always blank. When the blank is Surfer's own value, anything within 0.01%
            // below it or higher counts as blank; a different blank from a Surfer 7 header must
            // match exactly. With 4 rows, Surfer row 0 lands in grid row 3.
            grid.Grid[column, grid.Rows - 1 - surferRow] = isBlank ? NullValue : value;
        }
    }
}
