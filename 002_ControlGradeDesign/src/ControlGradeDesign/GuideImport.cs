using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using GradeDesignProjectVariables;
using ImportExportLib;
using Mapper;
using Microsoft.Win32;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using static NGettext.Wpf.Translation;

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
        /// Asks for the files (shapefiles, or CSV files with fromCsv) and adds their guides to the
        /// project's guides, in its UTM zone; a project without a zone yet takes the zone of the
        /// first shapefile's .prj. For CSV files the user chooses polyline or point guides. A file
        /// that cannot be read is reported and skipped. False when nothing was asked for.
        /// </summary>
        public static bool Import(Window owner, ProjectVariables projVars, MapControl mapper, bool fromCsv, bool simplify, BusyStatus busyStatus)
        {
            var title = fromCsv ? _("Import CSV") : _("Import guides");
            var dialog = new OpenFileDialog
            {
                Title = title,
                Filter = fromCsv ? _("Delimited text") + " (*.csv;*.txt;*.xyz)|*.csv;*.txt;*.xyz" : _("Shapefiles") + " (*.shp)|*.shp",
                Multiselect = true,
            };
            if (dialog.ShowDialog(owner) != true)
                return false;

            if (!projVars.IsUtmZoneDefined && !fromCsv
                && ImportHelpers.TryReadUtmZoneFromPrj(dialog.FileNames[0], out int zone, out string hemisphere))
            {
                projVars.UtmZone = zone;
                projVars.UtmNs = hemisphere;
                mapper.UTMZone = zone;
                mapper.UTMNS = hemisphere;
            }
            if (!projVars.IsUtmZoneDefined)
            {
                MessageBoxHelper.Show(owner, _("Please import a surface first, so that the project has a UTM zone for the guides."), title);
                return false;
            }

            bool asPolyline = true;
            if (fromCsv)
            {
                var answer = MessageBoxHelper.Show(owner, _("Join the points of each file into a polyline guide? (No: import them as point guides.)"),
                    title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel)
                    return false;
                asPolyline = answer == MessageBoxResult.Yes;
            }

            foreach (var file in dialog.FileNames)
            {
                List<LayerVariables> guides;
                try
                {
                    using (busyStatus.Start(_("Importing guides")))
                    {
                        guides = fromCsv
                            ? FromCsv(file, projVars.UtmZone, projVars.UtmNs, asPolyline, simplify)
                            : FromShapefile(file, projVars.UtmZone, projVars.UtmNs, simplify);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
                {
                    MessageBoxHelper.Show(owner, Path.GetFileName(file) + ": " + ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }
                if (guides.Count == 0)
                {
                    MessageBoxHelper.Show(owner, Path.GetFileName(file) + ": " + _("No lines or points were found."), title);
                }
                foreach (var guide in guides)
                {
                    guide.IsActive = true;
                    projVars.OverlayLayers.Insert(0, guide);
                }
            }
            return true;
        }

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
