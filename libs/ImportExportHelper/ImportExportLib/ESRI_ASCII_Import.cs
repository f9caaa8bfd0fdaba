/*
 * Reads an ESRI ASCII grid into a double array indexed by column and row, and hands it to the map
 * as an EG raster layer. Scan checks only the header and, if a .prj file beside the grid yields a
 * UTM zone, sets that zone on UtmManager. Import then refuses to continue while no zone is set.
 * Scan and ReadGrid both go through readHeader, which also returns the first data line so that no
 * values are lost. Every format problem becomes a FormatException whose message is returned as the
 * import error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using CommonLib.HelperCode;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    /// <summary>
    /// Imports a surface from an ESRI ASCII grid: a header (ncols, nrows, xllcorner or xllcenter,
    /// yllcorner or yllcenter, cellsize, optional NODATA_value) followed by the cell values, the
    /// north row first. Cells holding the no-data value are left empty. The UTM zone comes from a
    /// .prj file beside the grid, or else from the user.
    /// </summary>
    public class ESRI_ASCII_Import : ImportBase, IImportSingleFile, ICanScan, IImportNeedsUserInput
    {
        /// <summary>
        /// The no-data value of a file whose header gives none.
        /// </summary>
        public const double DefaultNullValue = -9999;

        public override string Name => _("ESRI ASCII grid");

        public override string Description => _("A surface saved as an ESRI ASCII raster");

        public string Extension => ".asc";

        public string FileDialogFilter => _("ESRI ASCII grid") + " (*.asc)|*.asc";

        public static string NotAnEsriAsciiGridMessage => _("This file is not an ESRI ASCII grid.");

        public string Scan(string filename, CancellationToken cancellationToken)
        {
            try
            {
                using (var reader = new StreamReader(filename))
                {
                    // Only the header is checked here, so a grid with too few values passes Scan
                    // and fails later in Import.
                    readHeader(reader, out string ignored);
                }
            }
            catch (FormatException ex)
            {
                return ex.Message;
            }

            // The zone from the .prj file is applied only after the header has proved valid.
            if (ImportHelpers.TryReadUtmZoneFromPrj(filename, out int zone, out string utmNs))
            {
                UtmManager.SetUtmZone(zone, utmNs);
            }
            return null;
        }

        public override ImportResults Import(string filename, ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken)
        {
            GridFileData grid;
            try
            {
                grid = ReadGrid(filename, cancellationToken);
            }
            catch (FormatException ex)
            {
                return ImportResults.Error(ex.Message);
            }
            // This runs after ReadGrid, so a broken file reports its format error before any
            // missing-zone message.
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
        /// file is not an ESRI ASCII grid or holds too few values.
        /// </summary>
        public static GridFileData ReadGrid(string filename, CancellationToken cancellationToken = default)
        {
            using (var reader = new StreamReader(filename))
            {
                var header = readHeader(reader, out string firstDataLine);
                int columns = (int)header["ncols"];
                int rows = (int)header["nrows"];
                double cellSize = header["cellsize"];
                // readHeader lowercases the keys, so a header written as "NODATA_value" is found
                // under this name.
                double nullValue = header.TryGetValue("nodata_value", out double n) ? n : DefaultNullValue;

                // A corner value wins when both are given; a centre lies half a cell in, e.g.
                // xllcenter 100.5 with cellsize 1 gives west 100.
                double west = header.TryGetValue("xllcorner", out double x) ? x : header["xllcenter"] - cellSize / 2;
                double south = header.TryGetValue("yllcorner", out double y) ? y : header["yllcenter"] - cellSize / 2;

                // Row 0 is the first row in the file. Values fill it row by row, so with 5 columns
                // the value at count 7 lands at column 2, row 1.
                var grid = new double[columns, rows];
                long count = 0;
                long expected = (long)columns * rows;
                string line = firstDataLine;
                // Values may be spread over lines in any way. Reading stops once ncols times nrows
                // values are in, and anything after that is ignored.
                while (line != null && count < expected)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A null separator array splits on any whitespace.
                    foreach (var token in line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (count >= expected)
                            break;
                        if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                            throw new FormatException(NotAnEsriAsciiGridMessage);
                        // The integer division count / columns is the row and the remainder is the
                        // column.
                        grid[count % columns, count / columns] = value;
                        count++;
                    }
                    line = reader.ReadLine();
                }
                // A file whose header is followed by no data at all ends up here, with 0 values
                // found.
                if (count < expected)
                    throw new FormatException(_("The grid ends early: {0} values were expected and {1} found.", expected, count));

                return new GridFileData
                {
                    Grid = grid,
                    West = west,
                    South = south,
                    CellWidth = cellSize,
                    CellHeight = cellSize,
                    NullValue = nullValue,
                };
            }
        }

        /// <summary>
        /// The header's keys in lower case with their values; firstDataLine is the line after it.
        /// </summary>
        private static Dictionary<string, double> readHeader(TextReader reader, out string firstDataLine)
        {
            var header = new Dictionary<string, double>();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    continue;
                // The first line whose first token is a number ends the header. That line is kept
                // in line and passed out as firstDataLine, so its values are not lost.
                if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double ignored))
                    break;
                // Each header line must be exactly one key and one number. A repeated key keeps
                // its last value.
                if (parts.Length != 2 || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    throw new FormatException(NotAnEsriAsciiGridMessage);
                header[parts[0].ToLowerInvariant()] = value;
            }
            firstDataLine = line;

            bool complete = header.ContainsKey("ncols") && header.ContainsKey("nrows") && header.ContainsKey("cellsize")
                && (header.ContainsKey("xllcorner") || header.ContainsKey("xllcenter"))
                && (header.ContainsKey("yllcorner") || header.ContainsKey("yllcenter"));
            // ncols and nrows are later cast to int, so this only rejects values below 1 or a cell
            // size that is not positive.
            if (!complete || header["ncols"] < 1 || header["nrows"] < 1 || header["cellsize"] <= 0)
                throw new FormatException(NotAnEsriAsciiGridMessage);
            return header;
        }
    }
}
