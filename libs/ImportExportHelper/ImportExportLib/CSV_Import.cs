using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CommonLib.HelperCode;
using DotSpatial.Projections;
using ImportExportLib.ReprojectionHelpers;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    /// <summary>
    /// Imports points from delimited text: one point a line, with X (easting or longitude), Y
    /// (northing or latitude) and optionally Z and a name in chosen columns. Scan works out the
    /// delimiter, whether the first line is a header, and, from the header, which column is which.
    /// Lines that don't hold numbers in the X and Y columns are skipped.
    /// </summary>
    public class CSV_Import : ImportBase, IImportSingleFile, ICanScan, IImportNeedsUserInput, IImportWithReprojection, IImportWithPixelSize
    {
        private const int ScanLines = 50;

        private ImportFileDelimiters _delimiter = ImportFileDelimiters.Comma;
        private bool _hasHeaderRow;
        private List<string> _columnNames = new List<string>();
        private int _xColumn = 0;
        private int _yColumn = 1;
        private int _zColumn = 2;
        private int _nameColumn = -1;
        private ImportPointsType _pointsType = ImportPointsType.ElevationPointsQualityTestOnly;
        private double _pixelSize = 2;

        public override string Name => _("Points (CSV or delimited text)");

        public override string Description => _("Survey points as comma, tab, semicolon or space separated columns");

        public string Extension => ".csv";

        public string FileDialogFilter => _("Delimited text") + " (*.csv;*.txt;*.xyz)|*.csv;*.txt;*.xyz";

        public static string NotDelimitedPointsMessage => _("This file doesn't hold points as delimited text.");

        public ImportFileDelimiters Delimiter
        {
            get => _delimiter;
            set => setValue(ref _delimiter, value);
        }

        public bool HasHeaderRow
        {
            get => _hasHeaderRow;
            set => setValue(ref _hasHeaderRow, value);
        }

        /// <summary>
        /// The header's names, or "Column 1", "Column 2"... when there is no header.
        /// </summary>
        public List<string> ColumnNames
        {
            get => _columnNames;
            private set => setValue(ref _columnNames, value);
        }

        /// <summary>
        /// Column indexes from 0.
        /// </summary>
        public int XColumn
        {
            get => _xColumn;
            set => setValue(ref _xColumn, value);
        }

        public int YColumn
        {
            get => _yColumn;
            set => setValue(ref _yColumn, value);
        }

        /// <summary>
        /// -1 when the points have no elevation.
        /// </summary>
        public int ZColumn
        {
            get => _zColumn;
            set => setValue(ref _zColumn, value);
        }

        /// <summary>
        /// -1 when the points have no name.
        /// </summary>
        public int NameColumn
        {
            get => _nameColumn;
            set => setValue(ref _nameColumn, value);
        }

        /// <summary>
        /// What the points are imported as.
        /// </summary>
        public ImportPointsType PointsType
        {
            get => _pointsType;
            set => setValue(ref _pointsType, value);
        }

        public double PixelSize
        {
            get => _pixelSize;
            set => setValue(ref _pixelSize, value);
        }

        public SelectProjectionData Projection { get; } = new SelectProjectionData();

        /// <summary>
        /// Set by Scan when the coordinates seem to be longitudes and latitudes; they are then taken
        /// as WGS 1984 ones unless a projection is chosen.
        /// </summary>
        public bool LooksGeographic { get; set; }

        public string Scan(string filename, CancellationToken cancellationToken)
        {
            var lines = new List<string>();
            using (var reader = new StreamReader(filename))
            {
                string line;
                while (lines.Count < ScanLines && (line = reader.ReadLine()) != null)
                {
                    if (!string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith("#"))
                        lines.Add(line);
                }
            }
            if (lines.Count == 0)
                return NotDelimitedPointsMessage;

            Delimiter = detectDelimiter(lines);
            var first = split(lines[0], Delimiter);
            var dataRows = lines.Skip(1).Select(l => split(l, Delimiter)).ToList();
            if (dataRows.Count == 0)
                dataRows.Add(first);

            // The columns holding numbers on the lines after the first.
            int columnCount = dataRows.Max(r => r.Length);
            var numeric = Enumerable.Range(0, columnCount)
                .Where(c => dataRows.All(r => c < r.Length && tryParse(r[c], Delimiter, out double ignored)))
                .ToList();
            if (numeric.Count < 2)
                return NotDelimitedPointsMessage;

            HasHeaderRow = numeric.Any(c => c >= first.Length || !tryParse(first[c], Delimiter, out double ignored));
            ColumnNames = Enumerable.Range(0, columnCount)
                .Select(c => HasHeaderRow && c < first.Length && first[c].Trim().Length > 0 ? first[c].Trim() : _("Column {0}", c + 1))
                .ToList();

            // Without a header, a leading column of small whole numbers (below any UTM easting)
            // before three others is taken as the point numbers ("P, E, N, Z").
            int? pointNumbers = null;
            if (!HasHeaderRow && numeric.Count >= 4 && numeric[0] == 0
                && dataRows.All(r => tryParse(r[0], Delimiter, out double number) && number == Math.Floor(number) && Math.Abs(number) < 100000))
            {
                pointNumbers = numeric[0];
                numeric.RemoveAt(0);
            }

            XColumn = findColumn(new[] { "x", "e", "east", "easting", "eastings", "lon", "long", "longitude" }, numeric) ?? numeric[0];
            YColumn = findColumn(new[] { "y", "n", "north", "northing", "northings", "lat", "latitude" }, numeric) ?? numeric[1];
            ZColumn = findColumn(new[] { "z", "h", "elev", "elevation", "height", "alt", "altitude", "rl", "level" }, numeric)
                ?? numeric.Where(c => c != XColumn && c != YColumn).Cast<int?>().FirstOrDefault() ?? -1;
            NameColumn = findColumn(new[] { "name", "id", "point", "pt", "label", "code", "description", "desc" }, null) ?? pointNumbers
                ?? (HasHeaderRow ? null : Enumerable.Range(0, columnCount).Where(c => !numeric.Contains(c)).Cast<int?>().FirstOrDefault())
                ?? -1;

            // Latitudes and longitudes are known by the header's names or, without a header, by
            // every sample lying within their range.
            LooksGeographic = HasHeaderRow
                ? findColumn(new[] { "lon", "long", "longitude" }, null) == XColumn && findColumn(new[] { "lat", "latitude" }, null) == YColumn
                : dataRows.All(r => tryParseColumn(r, XColumn, out double x) && tryParseColumn(r, YColumn, out double y) && Math.Abs(x) <= 180 && Math.Abs(y) <= 90);
            return null;
        }

        public override ImportResults Import(string filename, ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken)
        {
            var points = ReadPoints(filename, cancellationToken);
            var results = new ImportResults();
            if (points.Count == 0)
                return results;

            progressChanged.Report(50, _("Read {0} points", points.Count));
            points = toUtm(points);
            results.PointLayers.Add(new ImportPointsLayer(PointsType, new List<List<XYZPoint>> { points }, Path.GetFileNameWithoutExtension(filename)));
            return results;
        }

        /// <summary>
        /// The points as the file has them, in the chosen columns, before any change of projection
        /// or units. The name column's text goes into each point's Exports as "Name".
        /// </summary>
        public List<XYZPoint> ReadPoints(string filename, CancellationToken cancellationToken = default)
        {
            var points = new List<XYZPoint>();
            using (var reader = new StreamReader(filename))
            {
                string line;
                bool first = true;
                while ((line = reader.ReadLine()) != null)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#"))
                        continue;
                    if (first)
                    {
                        first = false;
                        if (HasHeaderRow)
                            continue;
                    }

                    var fields = split(line, Delimiter);
                    if (!tryParseColumn(fields, XColumn, out double x) || !tryParseColumn(fields, YColumn, out double y))
                        continue;
                    bool hasZ = tryParseColumn(fields, ZColumn, out double z);
                    var point = new XYZPoint(x, y, hasZ ? z : 0) { HasZ = hasZ };
                    if (NameColumn >= 0 && NameColumn < fields.Length)
                        point.Exports["Name"] = fields[NameColumn].Trim().Trim('"');
                    points.Add(point);
                }
            }
            return points;
        }

        /// <summary>
        /// Applies the chosen units and projection. With no projection chosen, the coordinates are
        /// in the import's UTM zone, or WGS 1984 ones when they look like longitudes and latitudes.
        /// </summary>
        private List<XYZPoint> toUtm(List<XYZPoint> points)
        {
            ProjectionInfo source = Projection.GetSelectedProjectionInfo();
            bool geographic = source != null
                ? Projection.SelectedCoordinateSystemType == SelectProjectionData.GEOGRAPHIC
                : LooksGeographic;
            if (source == null && geographic)
                source = KnownCoordinateSystems.Geographic.World.WGS1984;

            double planar = geographic ? 1 : ImportHelpers.MetersPerUnit(Projection.SelectedPlanarUnit);
            double vertical = ImportHelpers.MetersPerUnit(Projection.SelectedElevationUnit);
            if (planar != 1 || vertical != 1)
            {
                foreach (var p in points)
                {
                    p.X *= planar;
                    p.Y *= planar;
                    p.Z *= vertical;
                }
            }
            return ImportHelpers.ReprojectToUtm(points, source, UtmManager);
        }

        private int? findColumn(string[] names, List<int> among)
        {
            if (!HasHeaderRow)
                return null;
            for (int c = 0; c < ColumnNames.Count; c++)
            {
                var name = ColumnNames[c].Trim('"').Trim().ToLowerInvariant();
                if (names.Contains(name) && (among == null || among.Contains(c)))
                    return c;
            }
            return null;
        }

        /// <summary>
        /// The delimiter splitting the sample lines into the same number (two or more) of fields;
        /// otherwise spaces.
        /// </summary>
        private static ImportFileDelimiters detectDelimiter(List<string> lines)
        {
            // Semicolon first: a semicolon file with decimal commas splits evenly on commas too.
            var candidates = new[] { ImportFileDelimiters.Semicolon, ImportFileDelimiters.Comma, ImportFileDelimiters.Tab };
            foreach (var candidate in candidates)
            {
                var counts = lines.Select(l => split(l, candidate).Length).Distinct().ToList();
                if (counts.Count == 1 && counts[0] >= 2)
                    return candidate;
            }
            foreach (var candidate in candidates)
            {
                if (lines.Skip(1).All(l => split(l, candidate).Length >= 2))
                    return candidate;
            }
            return ImportFileDelimiters.Space;
        }

        private static string[] split(string line, ImportFileDelimiters delimiter)
        {
            switch (delimiter)
            {
                case ImportFileDelimiters.Comma:
                    return line.Split(',');
                case ImportFileDelimiters.Tab:
                    return line.Split('\t');
                case ImportFileDelimiters.Semicolon:
                    return line.Split(';');
                default:
                    return line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        private bool tryParseColumn(string[] fields, int column, out double value)
        {
            value = 0;
            return column >= 0 && column < fields.Length && tryParse(fields[column], Delimiter, out value);
        }

        /// <summary>
        /// Numbers use a decimal point; in semicolon separated files a decimal comma too.
        /// </summary>
        private static bool tryParse(string text, ImportFileDelimiters delimiter, out double value)
        {
            text = text.Trim().Trim('"');
            if (delimiter == ImportFileDelimiters.Semicolon)
                text = text.Replace(',', '.');
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
