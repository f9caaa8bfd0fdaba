using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommonLib.HelperCode;
using ControlGradeDesign.Actions.Layers;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using GradeDesignProjectVariables;
using ImportExportLib;
using MapLib;
using MapLib.SurfaceCreation;
using ScriptableActions;
using static NGettext.Wpf.Translation;

namespace CtrlGradeDesign.Windows.Import
{
    /// <summary>
    /// Turns the layers confirmed in the import wizard into the project's new layers, as the
    /// actions that add them (run one by one through the main screen's undo manager): surfaces
    /// as surfaces (of the kind chosen), boundaries as boundaries, drain and irrigation lines as
    /// polyline guides (joined where their ends nearly meet, when so chosen), safety locations as
    /// point guides, and the elevation points as one surface gridded from them, after
    /// the user has filtered them by elevation.
    /// </summary>
    public static class ImportToProject
    {
        /// <summary>
        /// How near (m) the ends of two imported lines must be for JoinShortEnds to join them.
        /// </summary>
        public const double JOIN_TOLERANCE = 1.0;

        /// <summary>
        /// The actions adding the layers; null when the user cancelled the elevation filter.
        /// </summary>
        public static List<UndoableAction> CreateActions(ProjectVariables projVars, ImportResults results, IEnumerable<ImportLayer> layers, GuideMergeOption guideMergeOption, Window owner)
        {
            var actions = new List<UndoableAction>();
            var selected = layers.ToList();
            var utm = results?.SourceImport?.UtmManager;
            bool importHasZone = utm != null && utm.IsUTMZoneSet();
            int zone = importHasZone ? utm.UTMZone : projVars.UtmZone;
            string ns = importHasZone ? utm.UTMNS : projVars.UtmNs;
            string sourceName = string.IsNullOrEmpty(results?.Filename) ? _("Imported") : Path.GetFileNameWithoutExtension(results.Filename);

            foreach (var rasterLayer in selected.OfType<ImportRasterLayer>())
            {
                var raster = rasterLayer.Raster;
                raster.LayerType = surfaceLayerTypeOf(rasterLayer.RasterType);
                raster.RasterName = rasterLayer.Name;
                actions.Add(new AddLayer(projVars.ElevationLayers, new ElevationLayerVariables(raster) { DisplayName = rasterLayer.Name, SourceFile = results?.Filename }, 0));
            }

            var pointLayers = selected.OfType<ImportPointsLayer>().ToList();
            var surveyed = pointLayers.Where(isSurveyed).SelectMany(surveyPointsOf).Where(p => p.HasZ).ToList();
            if (surveyed.Count > 0)
            {
                var filter = new FilterPoints_Design { Owner = owner, originalElevationPoints = surveyed };
                if (filter.ShowDialog() != true)
                    return null;
                double min = filter.MinElevation, max = filter.MaxElevation;
                surveyed = surveyed.Where(p => p.Z >= min && p.Z <= max).ToList();

                var surface = SurfaceFromPoints.CreateSurface(surveyed, cellSizeFor(results, projVars), zone, ns, sourceName);
                if (surface != null)
                {
                    surface.LayerType = SurfaceLayerTypesV2.OriginalSurface;
                    actions.Add(new AddLayer(projVars.ElevationLayers, new ElevationLayerVariables(surface) { DisplayName = sourceName, SourceFile = results?.Filename }, 0));
                }
            }

            foreach (var pointLayer in pointLayers)
            {
                switch (pointLayer.LineType)
                {
                    case ImportPointsType.Boundary:
                        foreach (var shape in pointLayer.Points.Where(s => s.Count >= 3))
                        {
                            var boundary = BoundaryLayerVariables.Create(shape.Select(p => new Point(p.X, p.Y)).ToList());
                            if (boundary == null)
                                continue;
                            boundary.UtmZone = zone;
                            boundary.UtmNs = ns;
                            boundary.DisplayName = pointLayer.Name;
                            actions.Add(new AddLayer(projVars.BoundaryLayers, boundary, 0));
                        }
                        break;

                    case ImportPointsType.DrainLine:
                    case ImportPointsType.DrainLineQualityTestOnly:
                    case ImportPointsType.Irrigation:
                        var lines = pointLayer.Points.Where(s => s.Count >= 2).ToList();
                        if (guideMergeOption == GuideMergeOption.JoinShortEnds)
                            lines = JoinShortEnds(lines, JOIN_TOLERANCE);
                        if (lines.Count == 0)
                            break;
                        var guide = lines.All(line => line.All(p => p.HasZ))
                            ? new PolylineOverlay(lines)
                            : new PolylineOverlay(lines.Select(line => line.Select(p => new Point(p.X, p.Y)).ToList()).ToList());
                        guide.ElevationLayers = projVars.ElevationLayers;
                        guide.UtmZone = zone;
                        guide.UtmNs = ns;
                        guide.DisplayName = pointLayer.Name;
                        guide.LineColor = pointLayer.LineType == ImportPointsType.Irrigation ? Colors.Red : pointLayer.Color;
                        actions.Add(new AddLayer(projVars.OverlayLayers, guide, 0));
                        break;

                    case ImportPointsType.SafetyLocations:
                        var points = new PointOverlay { ElevationLayers = projVars.ElevationLayers, UtmZone = zone, UtmNs = ns, DisplayName = pointLayer.Name };
                        foreach (var p in pointLayer.Points.SelectMany(s => s))
                        {
                            points.AddItem(new Point(p.X, p.Y), p.HasZ ? p.Z : 0, p.Exports.FindOrDefault("Name")?.ToString() ?? pointLayer.Name);
                        }
                        if (points.Items.Count > 0)
                            actions.Add(new AddLayer(projVars.OverlayLayers, points, 0));
                        break;
                }
            }

            return actions;
        }

        /// <summary>
        /// The lines with those whose ends lie within tolerance of each other joined into one,
        /// end to start (a line turned round where needed); the others as they were.
        /// </summary>
        public static List<List<XYZPoint>> JoinShortEnds(List<List<XYZPoint>> lines, double tolerance)
        {
            var used = new bool[lines.Count];
            var ends = new Dictionary<(long, long), List<int>>();
            (long, long) cellOf(XYZPoint p) => ((long)Math.Floor(p.X / tolerance), (long)Math.Floor(p.Y / tolerance));
            for (int i = 0; i < lines.Count; i++)
            {
                foreach (var end in new[] { lines[i].First(), lines[i].Last() })
                {
                    if (!ends.TryGetValue(cellOf(end), out var list))
                        ends[cellOf(end)] = list = new List<int>();
                    list.Add(i);
                }
            }

            // An unused line with an end within tolerance of the point, turned so that end comes
            // first; null when there is none.
            List<XYZPoint> takeLineStartingNear(XYZPoint point)
            {
                var (cx, cy) = cellOf(point);
                for (long x = cx - 1; x <= cx + 1; x++)
                    for (long y = cy - 1; y <= cy + 1; y++)
                        foreach (var j in ends.FindOrDefault((x, y)) ?? new List<int>())
                        {
                            if (used[j])
                                continue;
                            var line = lines[j];
                            bool atStart = distance(line.First(), point) <= tolerance;
                            if (!atStart && distance(line.Last(), point) > tolerance)
                                continue;
                            used[j] = true;
                            var taken = new List<XYZPoint>(line);
                            if (!atStart)
                                taken.Reverse();
                            return taken;
                        }
                return null;
            }

            var joined = new List<List<XYZPoint>>();
            for (int i = 0; i < lines.Count; i++)
            {
                if (used[i])
                    continue;
                used[i] = true;
                var chain = new List<XYZPoint>(lines[i]);
                for (var next = takeLineStartingNear(chain.Last()); next != null; next = takeLineStartingNear(chain.Last()))
                {
                    chain.AddRange(distance(chain.Last(), next.First()) == 0 ? next.Skip(1) : next);
                }
                for (var previous = takeLineStartingNear(chain.First()); previous != null; previous = takeLineStartingNear(chain.First()))
                {
                    previous.Reverse();
                    chain.InsertRange(0, distance(previous.Last(), chain.First()) == 0 ? previous.Take(previous.Count - 1) : previous);
                }
                joined.Add(chain);
            }
            return joined;
        }

        private static double distance(XYZPoint a, XYZPoint b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// The point layers whose elevations are surfaced.
        /// </summary>
        private static bool isSurveyed(ImportPointsLayer layer)
        {
            return layer.LineType == ImportPointsType.ElevationPointsQualityTestOnly
                   || layer.LineType == ImportPointsType.ElevationPointsQualityTestOnlySimplified
                   || layer.LineType == ImportPointsType.DrainLineQualityTestOnly;
        }

        /// <summary>
        /// A simplified layer's thinned points, else all its points.
        /// </summary>
        private static IEnumerable<XYZPoint> surveyPointsOf(ImportPointsLayer layer)
        {
            var shapes = layer.LineType == ImportPointsType.ElevationPointsQualityTestOnlySimplified && layer.PointsSimplified != null
                ? layer.PointsSimplified
                : layer.Points;
            return shapes.SelectMany(s => s);
        }

        /// <summary>
        /// The importer's pixel size where it has one, else the project's surfaces' (1 m in a
        /// project without surfaces).
        /// </summary>
        private static double cellSizeFor(ImportResults results, ProjectVariables projVars)
        {
            if (results?.SourceImport is IImportWithPixelSize withPixelSize && withPixelSize.PixelSize > 0)
                return withPixelSize.PixelSize;
            return projVars.PixelSizeMeters > 0 ? projVars.PixelSizeMeters : 1.0;
        }

        /// <summary>
        /// The project's kind of surface for the kind chosen in the wizard.
        /// </summary>
        private static SurfaceLayerTypesV2 surfaceLayerTypeOf(SurfaceLayerTypesV2 rasterType)
        {
            switch (rasterType)
            {
                case SurfaceLayerTypesV2.EG:
                    return SurfaceLayerTypesV2.OriginalSurface;
                case SurfaceLayerTypesV2.FG:
                case SurfaceLayerTypesV2.Design:
                    return SurfaceLayerTypesV2.DesignSurface;
                case SurfaceLayerTypesV2.Cut:
                case SurfaceLayerTypesV2.CutFill:
                case SurfaceLayerTypesV2.TopsoilStrip:
                    return SurfaceLayerTypesV2.DifferenceSurface;
                default:
                    return rasterType;
            }
        }
    }
}
