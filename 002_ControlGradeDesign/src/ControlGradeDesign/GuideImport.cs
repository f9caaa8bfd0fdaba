using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ImportExportLib;
using Shapes2DHelper;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace ControlGradeDesign
{
    /// <summary>
    /// Guides read from a file, for the Guides menu's imports: the lines (and polygon outlines) of a
    /// shapefile as one polyline guide, its points as one point guide; the rows of a CSV file as one
    /// polyline guide through them or as one point guide. The guides are in the given UTM zone (a
    /// geographic file is projected into it) and are named after the file. Lines are simplified
    /// (Douglas-Peucker, SIMPLIFY_TOLERANCE) when asked.
    /// </summary>
    public static class GuideImport
    {
        /// <summary>
        /// How far (m) a simplified line may stray from the line imported.
        /// </summary>
        public const double SIMPLIFY_TOLERANCE = 0.1;

        /// <summary>
        /// The shapefile's guides; throws InvalidDataException when the file is not a shapefile.
        /// </summary>
        public static List<LayerVariables> FromShapefile(string filename, int utmZone, string utmNs, bool simplify)
        {
            var import = new Shapefile_Import_DotSpatial();
            import.UtmManager.SetUtmZone(utmZone, utmNs);
            var problem = import.Scan(filename, CancellationToken.None);
            if (problem != null)
                throw new InvalidDataException(problem);
            var results = import.Import(filename, null, CancellationToken.None);
            if (!string.IsNullOrEmpty(results.ErrorMessage))
                throw new InvalidDataException(results.ErrorMessage);

            var guides = new List<LayerVariables>();
            foreach (var layer in results.PointLayers)
            {
                bool isPoints = layer.LineType == ImportPointsType.SafetyLocations
                                || layer.LineType == ImportPointsType.ElevationPointsQualityTestOnly;
                LayerVariables guide = isPoints
                    ? pointGuide(layer.Points.SelectMany(p => p).ToList(), utmZone, utmNs)
                    : polylineGuide(layer.Points, utmZone, utmNs, simplify);
                if (guide != null)
                {
                    guide.DisplayName = layer.Name;
                    guides.Add(guide);
                }
            }
            return guides;
        }

        /// <summary>
        /// The CSV file's points (columns found as the import of points finds them) as one guide:
        /// a polyline through them in file order, or a point guide; none when the file holds no
        /// points. Throws InvalidDataException when the file does not hold delimited points.
        /// </summary>
        public static List<LayerVariables> FromCsv(string filename, int utmZone, string utmNs, bool asPolyline, bool simplify)
        {
            var import = new CSV_Import();
            import.UtmManager.SetUtmZone(utmZone, utmNs);
            var problem = import.Scan(filename, CancellationToken.None);
            if (problem != null)
                throw new InvalidDataException(problem);
            var results = import.Import(filename, null, CancellationToken.None);
            if (!string.IsNullOrEmpty(results.ErrorMessage))
                throw new InvalidDataException(results.ErrorMessage);

            var points = results.PointLayers.SelectMany(l => l.Points).SelectMany(p => p).ToList();
            LayerVariables guide = asPolyline
                ? polylineGuide(new List<List<XYZPoint>> { points }, utmZone, utmNs, simplify)
                : pointGuide(points, utmZone, utmNs);
            if (guide == null)
                return new List<LayerVariables>();
            guide.DisplayName = Path.GetFileNameWithoutExtension(filename);
            return new List<LayerVariables> { guide };
        }

        /// <summary>
        /// A polyline guide of the lines of two points or more (after simplifying); it keeps the
        /// elevations when every point has one. Null when no line is left.
        /// </summary>
        private static PolylineOverlay polylineGuide(List<List<XYZPoint>> lines, int utmZone, string utmNs, bool simplify)
        {
            var kept = lines
                .Select(line => simplify ? LineSimplifier.DouglasPeuckerReduction2DMaybeRing(line, SIMPLIFY_TOLERANCE) : line)
                .Where(line => line != null && line.Count >= 2)
                .ToList();
            if (kept.Count == 0)
                return null;

            var guide = kept.All(line => line.All(p => p.HasZ))
                ? new PolylineOverlay(kept)
                : new PolylineOverlay(kept.Select(line => line.Select(p => new Point(p.X, p.Y)).ToList()).ToList());
            guide.UtmZone = utmZone;
            guide.UtmNs = utmNs;
            return guide;
        }

        /// <summary>
        /// A point guide of the points, each labelled with its name and valued with its elevation
        /// (0 without one). Null when there are no points.
        /// </summary>
        private static PointOverlay pointGuide(List<XYZPoint> points, int utmZone, string utmNs)
        {
            if (points.Count == 0)
                return null;

            var guide = new PointOverlay { UtmZone = utmZone, UtmNs = utmNs };
            foreach (var point in points)
            {
                point.Exports.TryGetValue("Name", out var name);
                guide.AddItem(new Point(point.X, point.Y), point.HasZ ? point.Z : 0, name?.ToString() ?? string.Empty);
            }
            return guide;
        }
    }
}
