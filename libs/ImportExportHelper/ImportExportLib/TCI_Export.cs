/*
 * Writes the given surfaces, marker points, lines and drain lines into one XML file. Export first
 * filters each input through ExportHelpers and gives up, with Error set, if all four come out
 * empty. It then writes the root element with the zone, every surface through writeSurface, the
 * points, and last the plain and drain lines through writeLine. Any exception, cancellation
 * included, becomes a false result with Error holding the reason, so callers check Error rather
 * than catching.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using CommonLib.HelperCode;
using MapLib;

namespace ImportExportLib
{
    /// <summary>
    /// Writes a T3RRA Cutta control file (.tci): an XML document with the surfaces as grids, the
    /// marker points and the lines, drain lines marked as such.
    /// <code>
    /// &lt;TCI Version="1" UtmZone="55" UtmNs="S"&gt;
    ///   &lt;Surface Name="Design" Type="Design" West=".." South=".." CellSize=".." Columns=".." Rows=".." NullValue="-9999"&gt;
    ///     &lt;Row&gt;z z z ..&lt;/Row&gt;   (one per grid row, north to south; cells west to east)
    ///   &lt;/Surface&gt;
    ///   &lt;Point Label="MB" Easting=".." Northing=".." Elevation=".." /&gt;
    ///   &lt;Line Label=".." Drain="false"&gt;&lt;Vertex Easting=".." Northing=".." Elevation=".." /&gt;..&lt;/Line&gt;
    /// &lt;/TCI&gt;
    /// </code>
    /// </summary>
    public class TCI_Export
    {
        public const double NULL_VALUE = -9999;

        public static string DefaultFileDialogFilter => "T3RRA Cutta files (*.tci)|*.tci";

        /// <summary>
        /// Why the last Export returned false.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// Writes the file; false, with Error set, when there is nothing to write or writing fails.
        /// Rasters without a grid are left out; the zone is the given one, else the first raster's.
        /// </summary>
        public bool Export(string filename, RasterStoreFast[] rasters, IEnumerable<PointLabel> markers, IEnumerable<LineworkPath> linework,
            IEnumerable<LineworkPath> drainLinework = null, IEnumerable<LineworkPath> boundaries = null, int utmZone = 0, string utmNs = null,
            ProgressChangedEventHandler progressChangedEventHandler = null, CancellationToken cancellationToken = default)
        {
            // Cleared first so that a message from an earlier failed call is not left behind after
            // a success.
            Error = null;
            var surfaces = ExportHelpers.WithGrid(rasters);
            var points = ExportHelpers.WithPosition(markers);
            var lines = ExportHelpers.WithVertices(linework);
            var drains = ExportHelpers.WithVertices(drainLinework);
            // Points or lines alone are enough; a file with no surface is still written.
            if (!surfaces.Any() && !points.Any() && !lines.Any() && !drains.Any())
            {
                Error = "There is nothing to export: no surface, point or line was given.";
                return false;
            }

            (utmZone, utmNs) = ExportHelpers.Zone(utmZone, utmNs, rasters);
            try
            {
                // No byte-order mark is written, and elements are indented on their own lines.
                var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
                using (var writer = XmlWriter.Create(filename, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("TCI");
                    writer.WriteAttributeString("Version", "1");
                    writer.WriteAttributeString("UtmZone", utmZone.ToString());
                    // A missing hemisphere is written as an empty attribute rather than left out.
                    writer.WriteAttributeString("UtmNs", utmNs ?? string.Empty);

                    for (int i = 0; i < surfaces.Count; i++)
                    {
                        // Cancellation is checked between surfaces only; points and lines are
                        // written without checks.
                        cancellationToken.ThrowIfCancellationRequested();
                        writeSurface(writer, surfaces[i]);
                        // Surfaces fill the first 90 percent. With 3 surfaces the reports are 30,
                        // 60 and 90, and the last 10 comes once the file is closed.
                        progressChangedEventHandler.Report((i + 1) * 90 / surfaces.Count);
                    }

                    foreach (var point in points)
                    {
                        writer.WriteStartElement("Point");
                        // A null label is written as an empty attribute.
                        writer.WriteAttributeString("Label", point.Label ?? string.Empty);
                        writePosition(writer, point.Position.X, point.Position.Y, point.Position.Z);
                        writer.WriteEndElement();
                    }

                    foreach (var line in lines)
                    {
                        writeLine(writer, line, false);
                    }
                    foreach (var line in drains)
                    {
                        // Drain lines come after all plain lines and differ from them only in
                        // their Drain attribute.
                        writeLine(writer, line, true);
                    }

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
                // Reported after the using block, once the writer has been disposed and the file
                // closed.
                progressChangedEventHandler.Report(100);
                return true;
            }
            catch (OperationCanceledException)
            {
                // This handler stays ahead of the general Exception handler, so a cancellation
                // gets its own message.
                Error = "The export was cancelled.";
                return false;
            }
            catch (Exception e)
            {
                Error = e.Message;
                return false;
            }
        }

        private static void writeSurface(XmlWriter writer, RasterStoreFast raster)
        {
            // The grid is indexed [column, row], matching the x and y loops below.
            var grid = raster.GetGrid();
            writer.WriteStartElement("Surface");
            writer.WriteAttributeString("Name", raster.RasterName ?? string.Empty);
            writer.WriteAttributeString("Type", raster.LayerType.ToString());
            // West and South come from the envelope's corner, and CellWidth alone is written as
            // CellSize.
            writer.WriteAttributeString("West", ExportHelpers.Number(raster.Envelope.X));
            writer.WriteAttributeString("South", ExportHelpers.Number(raster.Envelope.Y));
            writer.WriteAttributeString("CellSize", ExportHelpers.Number(raster.CellWidth));
            writer.WriteAttributeString("Columns", raster.ColumnCount.ToString());
            writer.WriteAttributeString("Rows", raster.RowCount.ToString());
            writer.WriteAttributeString("NullValue", ExportHelpers.Number(NULL_VALUE));
            // One builder is cleared and reused for every row.
            var row = new StringBuilder();
            for (int y = 0; y < raster.RowCount; y++)
            {
                row.Clear();
                for (int x = 0; x < raster.ColumnCount; x++)
                {
                    // Values are separated by single spaces, with none at either end.
                    if (x > 0)
                    {
                        row.Append(' ');
                    }
                    var z = grid[x, y];
                    // Both the raster's own null value and NaN become NULL_VALUE, so a reader sees
                    // one marker for empty cells.
                    row.Append(ExportHelpers.Number(z == raster.NullValue || double.IsNaN(z) ? NULL_VALUE : z));
                }
                writer.WriteElementString("Row", row.ToString());
            }
            writer.WriteEndElement();
        }

        private static void writeLine(XmlWriter writer, LineworkPath line, bool drain)
        {
            writer.WriteStartElement("Line");
            writer.WriteAttributeString("Label", line.Label ?? string.Empty);
            // Written as lowercase literals, the XML boolean form, which bool.ToString would not
            // give.
            writer.WriteAttributeString("Drain", drain ? "true" : "false");
            // Null vertices are skipped, so a line can end up with no Vertex elements.
            foreach (var vertex in line.Path.Where(v => v != null))
            {
                writer.WriteStartElement("Vertex");
                writePosition(writer, vertex.X, vertex.Y, vertex.Z);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Shared by points and line vertices so that both carry the same three attributes.
        /// </summary>
        private static void writePosition(XmlWriter writer, double easting, double northing, double elevation)
        {
            writer.WriteAttributeString("Easting", ExportHelpers.Number(easting));
            writer.WriteAttributeString("Northing", ExportHelpers.Number(northing));
            writer.WriteAttributeString("Elevation", ExportHelpers.Number(elevation));
        }
    }
}
