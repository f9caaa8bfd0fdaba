using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using CommonLib.HelperCode;
using DotSpatial.Projections;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    /// <summary>
    /// Imports the shapes of an ESRI shapefile: points with elevations as elevation points, points
    /// without as safety locations, lines as drain lines and polygons as boundaries. Elevations come
    /// from the chosen attribute column, or else from the shapes' Z values. A .prj file beside the
    /// shapefile that is geographic or names a UTM zone has the shapes moved into the import's UTM
    /// zone; otherwise they are taken to be in it.
    /// </summary>
    public class Shapefile_Import_DotSpatial : ImportBase, IImportSingleFile, ICanScan, IImportNeedsUserInput
    {
        private const int SampleValues = 5;

        private static readonly string[] _nameColumns = { "name", "label", "id", "description", "desc" };
        private static readonly string[] _elevationColumns = { "elevation", "elev", "z", "height", "altitude", "alt", "rl" };

        private string _elevationColumn;
        private Dictionary<string, IList<object>> _columns = new Dictionary<string, IList<object>>();

        public override string Name => _("Shapefile");

        public override string Description => _("Points, lines or polygons from an ESRI shapefile");

        public string Extension => ".shp";

        public string FileDialogFilter => _("Shapefiles") + " (*.shp)|*.shp";

        public static string NotAShapefileMessage => _("This file is not a shapefile.");

        /// <summary>
        /// The attribute column the elevations are taken from; null to use the shapes' Z values.
        /// </summary>
        public string ElevationColumn
        {
            get => _elevationColumn;
            set => setValue(ref _elevationColumn, value);
        }

        /// <summary>
        /// The attribute columns found by Scan, each with its first few values.
        /// </summary>
        public Dictionary<string, IList<object>> Columns
        {
            get => _columns;
            private set => setValue(ref _columns, value);
        }

        public virtual string Scan(string filename, CancellationToken cancellationToken)
        {
            try
            {
                ShapefileReader.ReadShapeType(filename);
            }
            catch (Exception ex) when (ex is FormatException || ex is EndOfStreamException)
            {
                return NotAShapefileMessage;
            }

            var (names, rows) = ShapefileReader.ReadAttributes(filename);
            var columns = new Dictionary<string, IList<object>>();
            for (int c = 0; c < names.Count; c++)
            {
                columns[names[c]] = rows.Take(SampleValues).Select(r => r[c]).ToList();
            }
            Columns = columns;
            ElevationColumn = names.FirstOrDefault(n => _elevationColumns.Contains(n.ToLowerInvariant())
                                                        && rows.Any(r => r[names.IndexOf(n)] is double));
            return null;
        }

        public override ImportResults Import(string filename, ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken)
        {
            ImportPointsLayer layer;
            try
            {
                layer = ReadLayer(filename, cancellationToken);
            }
            catch (Exception ex) when (ex is FormatException || ex is EndOfStreamException)
            {
                return ImportResults.Error(NotAShapefileMessage);
            }
            var results = new ImportResults();
            if (layer != null)
                results.PointLayers.Add(layer);
            return results;
        }

        /// <summary>
        /// The shapefile's shapes as one layer, in the import's UTM zone; null when it has none.
        /// </summary>
        protected ImportPointsLayer ReadLayer(string filename, CancellationToken cancellationToken)
        {
            var shapes = ReadShapes(filename, out int shapeType);
            cancellationToken.ThrowIfCancellationRequested();
            if (shapes.Count == 0)
                return null;

            var source = sourceProjection(filename);
            if (source != null)
            {
                shapes = shapes.Select(shape => ImportHelpers.ReprojectToUtm(shape, source, UtmManager)).ToList();
            }

            ImportPointsType type;
            List<List<XYZPoint>> points;
            switch (shapeType % 10)
            {
                case 1:
                case 8:
                    // Points are kept as one group, so thousands of survey points are one shape.
                    points = new List<List<XYZPoint>> { shapes.SelectMany(s => s).ToList() };
                    type = points[0].Any(p => p.HasZ) ? ImportPointsType.ElevationPointsQualityTestOnly : ImportPointsType.SafetyLocations;
                    break;
                case 5:
                    points = shapes;
                    type = ImportPointsType.Boundary;
                    break;
                default:
                    points = shapes;
                    type = ImportPointsType.DrainLine;
                    break;
            }
            return new ImportPointsLayer(type, points, Path.GetFileNameWithoutExtension(filename));
        }

        /// <summary>
        /// Every part of every shape, as the file has them. Each point carries its shape's name (if
        /// the table has a name column) in Exports, and the chosen elevation column's value as Z.
        /// </summary>
        public List<List<XYZPoint>> ReadShapes(string filename, out int shapeType)
        {
            var records = ShapefileReader.ReadShapes(filename, out shapeType);
            var (names, rows) = ShapefileReader.ReadAttributes(filename);
            int nameColumn = names.FindIndex(n => _nameColumns.Contains(n.ToLowerInvariant()));
            int elevationColumn = ElevationColumn == null ? -1 : names.IndexOf(ElevationColumn);

            var shapes = new List<List<XYZPoint>>();
            for (int r = 0; r < records.Count; r++)
            {
                var row = r < rows.Count ? rows[r] : null;
                foreach (var part in records[r])
                {
                    foreach (var point in part)
                    {
                        if (row != null && nameColumn >= 0 && row[nameColumn] != null)
                            point.Exports["Name"] = row[nameColumn].ToString();
                        if (row != null && elevationColumn >= 0)
                        {
                            point.HasZ = row[elevationColumn] is double;
                            point.Z = row[elevationColumn] is double z ? z : 0;
                        }
                    }
                    if (part.Count > 0)
                        shapes.Add(part);
                }
            }
            return shapes;
        }

        /// <summary>
        /// WGS 1984 for a geographic .prj, the named UTM zone for a UTM one; null when there is no
        /// .prj or it is neither.
        /// </summary>
        private static ProjectionInfo sourceProjection(string filename)
        {
            var prjFile = Path.ChangeExtension(filename, ".prj");
            if (!File.Exists(prjFile))
                return null;
            if (File.ReadAllText(prjFile).TrimStart().StartsWith("GEOGCS", StringComparison.OrdinalIgnoreCase))
                return KnownCoordinateSystems.Geographic.World.WGS1984;
            if (ImportHelpers.TryReadUtmZoneFromPrj(filename, out int zone, out string utmNs))
                return DotSpatial.DotSpatialHelpers.GetUTMProjectionInfo(zone, utmNs);
            return null;
        }
    }
}
