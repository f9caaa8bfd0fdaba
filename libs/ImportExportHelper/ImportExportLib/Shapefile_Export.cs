using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using CommonLib.HelperCode;
using DotSpatial.Data;
using DotSpatial.Topology;
using ImportExportLib.DotSpatial;
using MapLib;

namespace ImportExportLib
{
    /// <summary>
    /// Writes shapefiles in the UTM zone (with its .prj): the surfaces as 3-D points at the cell
    /// centres of the first one, with a column per surface (its name); the markers as 3-D points
    /// with a "Label" column; the lines as 3-D polylines with "Label" and "Drain" columns. A
    /// shapefile holds one kind of geometry, so when there is more than one kind each gets its own
    /// file, named filename_Surface, filename_Markers and filename_Lines.
    /// </summary>
    public class Shapefile_Export
    {
        public static string DefaultExtension => "shp";

        /// <summary>
        /// Why the last Export returned false.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// Writes the files; false, with Error set, when there is nothing to write or writing fails.
        /// </summary>
        public bool Export(string filename, RasterStoreFast[] rasters, IEnumerable<PointLabel> markers, IEnumerable<LineworkPath> linework,
            IEnumerable<LineworkPath> drainLinework = null, IEnumerable<LineworkPath> boundaries = null, int utmZone = 0, string utmNs = null,
            ProgressChangedEventHandler progressChangedEventHandler = null, CancellationToken cancellationToken = default)
        {
            Error = null;
            var surfaces = ExportHelpers.WithGrid(rasters);
            var points = ExportHelpers.WithPosition(markers);
            var lines = ExportHelpers.WithVertices(linework).Select(l => (line: l, drain: false))
                .Concat(ExportHelpers.WithVertices(drainLinework).Select(l => (line: l, drain: true))).ToList();

            var sets = new List<(string kind, FeatureSet set)>();
            try
            {
                if (surfaces.Any())
                {
                    sets.Add(("Surface", surfaceFeatures(surfaces, cancellationToken)));
                }
                if (points.Any())
                {
                    sets.Add(("Markers", markerFeatures(points)));
                }
                if (lines.Any())
                {
                    sets.Add(("Lines", lineFeatures(lines)));
                }
                if (!sets.Any())
                {
                    Error = "There is nothing to export: no surface, point or line was given.";
                    return false;
                }

                (utmZone, utmNs) = ExportHelpers.Zone(utmZone, utmNs, rasters);
                var projection = utmZone.IsUtmZone() ? DotSpatialHelpers.GetUTMProjectionInfo(utmZone, utmNs) : null;
                for (int i = 0; i < sets.Count; i++)
                {
                    var (kind, set) = sets[i];
                    set.Projection = projection;
                    set.CoordinateType = CoordinateType.Z;
                    var name = sets.Count == 1
                        ? filename
                        : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(filename)), Path.GetFileNameWithoutExtension(filename) + "_" + kind + ".shp");
                    set.SaveAs(name, true);
                    progressChangedEventHandler.Report((i + 1) * 100 / sets.Count);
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
        /// The cell centres of the first surface where any surface holds a value; Z is the first
        /// surface's value there (0 where it holds none).
        /// </summary>
        private static FeatureSet surfaceFeatures(List<RasterStoreFast> surfaces, CancellationToken cancellationToken)
        {
            var set = new FeatureSet(FeatureType.Point);
            var columns = new List<string>();
            foreach (var surface in surfaces)
            {
                var column = uniqueColumnName(surface.RasterName, columns);
                columns.Add(column);
                set.DataTable.Columns.Add(column, typeof(double));
            }

            var reference = surfaces[0];
            var grid = reference.GetGrid();
            for (int x = 0; x < reference.ColumnCount; x++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int y = 0; y < reference.RowCount; y++)
                {
                    var centre = RasterMorphs.GridPoint2UTM(grid, reference.Envelope, x, y);
                    var values = surfaces.Select(s => RasterMorphs.GetRasterValue(s.GetGrid(), s.Envelope, s.NullValue, centre.X, centre.Y) is var z
                        && z != s.NullValue && !double.IsNaN(z) ? z : (double?)null).ToList();
                    if (values.All(v => v == null))
                    {
                        continue;
                    }
                    var feature = set.AddFeature(new global::DotSpatial.Topology.Point(centre.X, centre.Y, values[0] ?? 0));
                    for (int i = 0; i < values.Count; i++)
                    {
                        feature.DataRow[columns[i]] = values[i].HasValue ? (object)values[i].Value : DBNull.Value;
                    }
                }
            }
            return set;
        }

        private static FeatureSet markerFeatures(List<PointLabel> points)
        {
            var set = new FeatureSet(FeatureType.Point);
            set.DataTable.Columns.Add("Label", typeof(string));
            foreach (var point in points)
            {
                var feature = set.AddFeature(new global::DotSpatial.Topology.Point(point.Position.X, point.Position.Y, point.Position.Z));
                feature.DataRow["Label"] = point.Label ?? string.Empty;
            }
            return set;
        }

        private static FeatureSet lineFeatures(List<(LineworkPath line, bool drain)> lines)
        {
            var set = new FeatureSet(FeatureType.Line);
            set.DataTable.Columns.Add("Label", typeof(string));
            set.DataTable.Columns.Add("Drain", typeof(int));
            foreach (var (line, drain) in lines)
            {
                var coordinates = line.Path.Where(v => v != null).Select(v => new Coordinate(v.X, v.Y) { Z = v.Z });
                var feature = set.AddFeature(new LineString(coordinates));
                feature.DataRow["Label"] = line.Label ?? string.Empty;
                feature.DataRow["Drain"] = drain ? 1 : 0;
            }
            return set;
        }

        /// <summary>
        /// A dBASE column name (at most 10 characters) from the surface's name, unique among taken.
        /// </summary>
        private static string uniqueColumnName(string name, List<string> taken)
        {
            var clean = new string((name ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
            if (clean.Length == 0)
            {
                clean = "Z";
            }
            clean = clean.Length > 10 ? clean.Substring(0, 10) : clean;
            var candidate = clean;
            for (int i = 2; taken.Contains(candidate, StringComparer.OrdinalIgnoreCase); i++)
            {
                var suffix = i.ToString();
                candidate = clean.Substring(0, Math.Min(clean.Length, 10 - suffix.Length)) + suffix;
            }
            return candidate;
        }
    }
}
