using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CommonLib.HelperCode;
using MapLib;

namespace ImportExportLib
{
    /// <summary>
    /// Writes surfaces as a comma separated table: a header line "Easting,Northing,name,.." with one
    /// column per raster (its RasterName), then one line per cell centre of the first raster's grid
    /// where any raster holds a value; an empty field where a raster holds none there. Numbers are
    /// written in the invariant culture.
    /// </summary>
    public class CSV_Export
    {
        /// <summary>
        /// Why the last Export returned false.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// True when the text can stand in a CSV field as it is: no double quote, line break or
        /// comma. A null or empty text passes.
        /// </summary>
        public static bool columnContentSanityCheck(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return true;
            }
            return content.IndexOfAny(new[] { '"', '\r', '\n', ',' }) < 0;
        }

        /// <summary>
        /// Writes the file; false, with Error set, when no raster holds a grid or writing fails. The
        /// cells of the other rasters are looked up by position, so they need not share the first
        /// one's grid. Markers and lines are not written.
        /// </summary>
        public bool Export(string filename, RasterStoreFast[] rasters, IEnumerable<PointLabel> markers, IEnumerable<LineworkPath> linework,
            IEnumerable<LineworkPath> drainLinework = null, IEnumerable<LineworkPath> boundaries = null, int utmZone = 0, string utmNs = null,
            ProgressChangedEventHandler progressChangedEventHandler = null, CancellationToken cancellationToken = default)
        {
            Error = null;
            var surfaces = ExportHelpers.WithGrid(rasters);
            if (!surfaces.Any())
            {
                Error = "There is no surface to export.";
                return false;
            }

            try
            {
                var reference = surfaces[0];
                using (var writer = new StreamWriter(filename, false, new UTF8Encoding(false)))
                {
                    writer.WriteLine(string.Join(",", new[] { "Easting", "Northing" }.Concat(surfaces.Select(s => csvField(s.RasterName)))));
                    var line = new StringBuilder();
                    for (int y = 0; y < reference.RowCount; y++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        for (int x = 0; x < reference.ColumnCount; x++)
                        {
                            var centre = RasterMorphs.GridPoint2UTM(reference.GetGrid(), reference.Envelope, x, y);
                            var values = surfaces.Select(s => RasterMorphs.GetRasterValue(s.GetGrid(), s.Envelope, s.NullValue, centre.X, centre.Y) is var z
                                && z != s.NullValue && !double.IsNaN(z) ? ExportHelpers.Number(z) : string.Empty).ToList();
                            if (values.All(string.IsNullOrEmpty))
                            {
                                continue;
                            }
                            line.Clear();
                            line.Append(ExportHelpers.Number(centre.X, 3)).Append(',').Append(ExportHelpers.Number(centre.Y, 3));
                            foreach (var value in values)
                            {
                                line.Append(',').Append(value);
                            }
                            writer.WriteLine(line.ToString());
                        }
                        progressChangedEventHandler.Report((y + 1) * 100 / reference.RowCount);
                    }
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                Error = "The export was cancelled.";
                return false;
            }
            catch (Exception e)
            {
                Error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// The text quoted (inner quotes doubled) when it would not pass the sanity check.
        /// </summary>
        private static string csvField(string text)
        {
            text = text ?? string.Empty;
            return columnContentSanityCheck(text) ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
        }
    }
}
