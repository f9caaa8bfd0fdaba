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
    /// Writes a FieldLevel XML file of the marker points and guide lines, each position in UTM and as
    /// WGS 84 latitude/longitude:
    /// <code>
    /// &lt;FieldLevel Version="1" UtmZone="55" UtmNs="S"&gt;
    ///   &lt;Points&gt;&lt;Point Name="MB" Easting=".." Northing=".." Elevation=".." Latitude=".." Longitude=".." /&gt;&lt;/Points&gt;
    ///   &lt;Lines&gt;&lt;Line Name=".."&gt;&lt;Point .. /&gt;..&lt;/Line&gt;&lt;/Lines&gt;
    /// &lt;/FieldLevel&gt;
    /// </code>
    /// </summary>
    public class FieldLevelXML_Export
    {
        public static string DefaultFileDialogFilter => "Field level XML (*.xml)|*.xml";

        /// <summary>
        /// When set, each line gets extra vertices so that no two follow each other further apart
        /// than this many metres, the heights interpolated along the segment; null writes the lines
        /// as they are.
        /// </summary>
        public double? InterpolateMeters { get; set; }

        /// <summary>
        /// Why the last Export returned false.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// Writes the file; false, with Error set, when there is no point or line, the UTM zone is
        /// not one, or writing fails. Surfaces are not written.
        /// </summary>
        public bool Export(string filename, RasterStoreFast[] rasters, IEnumerable<PointLabel> markers, IEnumerable<LineworkPath> linework,
            IEnumerable<LineworkPath> drainLinework = null, IEnumerable<LineworkPath> boundaries = null, int utmZone = 0, string utmNs = null,
            ProgressChangedEventHandler progressChangedEventHandler = null, CancellationToken cancellationToken = default)
        {
            Error = null;
            var points = ExportHelpers.WithPosition(markers);
            var lines = ExportHelpers.WithVertices(linework);
            if (!points.Any() && !lines.Any())
            {
                Error = "There is no point or line to export.";
                return false;
            }
            if (!utmZone.IsUtmZone())
            {
                Error = "Unknown UTM zone " + utmZone + ".";
                return false;
            }

            var zoneNs = utmZone + (string.IsNullOrEmpty(utmNs) ? "N" : utmNs);
            try
            {
                var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
                using (var writer = XmlWriter.Create(filename, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("FieldLevel");
                    writer.WriteAttributeString("Version", "1");
                    writer.WriteAttributeString("UtmZone", utmZone.ToString());
                    writer.WriteAttributeString("UtmNs", utmNs ?? string.Empty);

                    writer.WriteStartElement("Points");
                    foreach (var point in points)
                    {
                        writePoint(writer, point.Label, point.Position.X, point.Position.Y, point.Position.Z, zoneNs);
                    }
                    writer.WriteEndElement();

                    writer.WriteStartElement("Lines");
                    foreach (var line in lines)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        writer.WriteStartElement("Line");
                        writer.WriteAttributeString("Name", line.Label ?? string.Empty);
                        foreach (var (x, y, z) in vertices(line))
                        {
                            writePoint(writer, null, x, y, z, zoneNs);
                        }
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
                progressChangedEventHandler.Report(100);
                return true;
            }
            catch (Exception e)
            {
                Error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// The line's vertices, with the interpolated ones between them when InterpolateMeters is
        /// set (e.g. 2 m on a 5 m segment adds two, 1.667 m apart).
        /// </summary>
        private IEnumerable<(double x, double y, double z)> vertices(LineworkPath line)
        {
            var path = line.Path.Where(v => v != null).ToList();
            for (int i = 0; i < path.Count; i++)
            {
                if (i > 0 && InterpolateMeters > 0)
                {
                    var from = path[i - 1];
                    var to = path[i];
                    var length = Math.Sqrt((to.X - from.X) * (to.X - from.X) + (to.Y - from.Y) * (to.Y - from.Y));
                    var steps = (int)Math.Ceiling(length / InterpolateMeters.Value);
                    for (int step = 1; step < steps; step++)
                    {
                        var t = (double)step / steps;
                        yield return (from.X + t * (to.X - from.X), from.Y + t * (to.Y - from.Y), from.Z + t * (to.Z - from.Z));
                    }
                }
                yield return (path[i].X, path[i].Y, path[i].Z);
            }
        }

        private static void writePoint(XmlWriter writer, string name, double easting, double northing, double elevation, string zoneNs)
        {
            double latitude = 0, longitude = 0;
            CoordsConvert.IUTM2LatLon(northing, easting, zoneNs, ref latitude, ref longitude);
            writer.WriteStartElement("Point");
            if (name != null)
            {
                writer.WriteAttributeString("Name", name);
            }
            writer.WriteAttributeString("Easting", ExportHelpers.Number(easting, 3));
            writer.WriteAttributeString("Northing", ExportHelpers.Number(northing, 3));
            writer.WriteAttributeString("Elevation", ExportHelpers.Number(elevation, 3));
            writer.WriteAttributeString("Latitude", ExportHelpers.Number(latitude, 9));
            writer.WriteAttributeString("Longitude", ExportHelpers.Number(longitude, 9));
            writer.WriteEndElement();
        }
    }
}
