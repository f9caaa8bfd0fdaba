using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using CommonLib.HelperCode;
using MapLib;
using MapLib.SurfaceCreation;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    /// <summary>
    /// Imports a multiplane design as a design surface. The file is text: header lines "name: value"
    /// (or "name = value"), one of which names the master bench ("Bench", "Master bench", "MB") and
    /// gives its height offset, and "Units: Feet" or "Units: Meters"; then one design point a line,
    /// X, Y and Z from the master bench, separated by commas, tabs or spaces, after an optional
    /// label. The master bench is placed at BenchEasting, BenchNorthing in the import's UTM zone,
    /// and its offset is added to every height.
    /// </summary>
    public class Multiplane_Import : ImportBase, IImportSingleFile, ICanScan, IImportNeedsUserInput, IImportWithPixelSize
    {
        private double _masterBenchOffset;
        private bool _unitsAreFeet;
        private double _benchEasting;
        private double _benchNorthing;
        private double _pixelSize = 2;

        public override string Name => _("Multiplane design");

        public override string Description => _("A multiplane design of points from the master bench");

        public string Extension => ".txt";

        public string FileDialogFilter => _("Multiplane design") + " (*.txt;*.csv)|*.txt;*.csv";

        public static string NotAMultiplaneMessage => _("This file holds no multiplane design points.");

        /// <summary>
        /// The master bench's height offset, in metres, added to the design heights. It is kept
        /// in the file's units, so units chosen after the scan scale it as they scale the points.
        /// </summary>
        public double MasterBenchOffset
        {
            get => _masterBenchOffset * metresPerUnit;
            set => setValue(ref _masterBenchOffset, value / metresPerUnit);
        }

        /// <summary>
        /// The file's lengths are in feet rather than metres.
        /// </summary>
        public bool UnitsAreFeet
        {
            get => _unitsAreFeet;
            set => setValue(ref _unitsAreFeet, value);
        }

        /// <summary>
        /// Where the master bench is, in UTM metres.
        /// </summary>
        public double BenchEasting
        {
            get => _benchEasting;
            set => setValue(ref _benchEasting, value);
        }

        public double BenchNorthing
        {
            get => _benchNorthing;
            set => setValue(ref _benchNorthing, value);
        }

        public double PixelSize
        {
            get => _pixelSize;
            set => setValue(ref _pixelSize, value);
        }

        public string Scan(string filename, CancellationToken cancellationToken)
        {
            var (header, points) = ReadFile(filename);
            if (points.Count < 3)
                return NotAMultiplaneMessage;

            var units = header.FirstOrDefault(h => h.Key.Contains("unit")).Value;
            if (units != null)
                UnitsAreFeet = units.Trim().StartsWith("f", StringComparison.OrdinalIgnoreCase);
            var bench = header.FirstOrDefault(h => h.Key.Contains("bench") || h.Key == "mb").Value;
            MasterBenchOffset = bench != null && tryParse(bench, out double offset) ? offset * metresPerUnit : 0;
            return null;
        }

        public override ImportResults Import(string filename, ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken)
        {
            var (header, points) = ReadFile(filename);
            if (points.Count < 3)
                return ImportResults.Error(NotAMultiplaneMessage);
            if (!UtmManager.IsUTMZoneSet())
                return ImportResults.Error(_("Please set the project's UTM zone before importing a design."));
            if (PixelSize <= 0)
                return ImportResults.Error(_("Please choose a pixel size."));

            var placed = points.Select(p => new XYZPoint(BenchEasting + p.X * metresPerUnit, BenchNorthing + p.Y * metresPerUnit, p.Z * metresPerUnit + MasterBenchOffset)).ToList();
            progressChanged.Report(50, _("Creating the surface"));
            var raster = SurfaceFromPoints.CreateSurface(placed, PixelSize, UtmManager.UTMZone, UtmManager.UTMNS, Path.GetFileNameWithoutExtension(filename), cancellationToken);
            raster.LayerType = SurfaceLayerTypesV2.FG;
            var results = new ImportResults();
            results.RasterLayers.Add(new ImportRasterLayer(raster, SurfaceLayerTypesV2.FG));
            return results;
        }

        /// <summary>
        /// The header's values by lower case name, and the design points as the file has them.
        /// </summary>
        public static (Dictionary<string, string> header, List<XYZPoint> points) ReadFile(string filename)
        {
            var header = new Dictionary<string, string>();
            var points = new List<XYZPoint>();
            foreach (var line in File.ReadLines(filename))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                var fields = line.Split(new[] { ',', '\t', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
                var numbers = fields.Select(f => tryParse(f, out double v) ? v : (double?)null).ToList();
                int numeric = numbers.Count(n => n.HasValue);
                if (numeric >= 3 && numbers.Skip(numbers.Count - 3).All(n => n.HasValue))
                {
                    var xyz = numbers.Skip(numbers.Count - 3).Select(n => n.Value).ToArray();
                    points.Add(new XYZPoint(xyz[0], xyz[1], xyz[2]));
                    continue;
                }
                var match = Regex.Match(line, @"^\s*([^:=]+?)\s*[:=]\s*(.*)$");
                if (match.Success)
                    header[match.Groups[1].Value.ToLowerInvariant()] = match.Groups[2].Value.Trim();
            }
            return (header, points);
        }

        private double metresPerUnit => UnitsAreFeet ? 0.3048 : 1;

        private static bool tryParse(string text, out double value)
        {
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
