using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CommonLib.HelperCode;
using DotSpatial.Projections;
using JdEicHelpers;
using RallaRia.EIC.Models.RCD;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    /// <summary>
    /// Imports a display card's RCD folder: the flags of its field flag streams as safety
    /// locations, and the positions logged by its log streams as elevation points, for the
    /// streams (aliases) the user chooses. The card is read through JdEicHelpers' RcdHelpers and
    /// LogHelpers; positions are WGS 1984 longitudes and latitudes, moved into the import's UTM zone.
    /// </summary>
    public class RCD_Import : ImportBase, IImportFolder, ICanScan, IImportNeedsUserInput
    {
        /// <summary>
        /// Logged vertical accuracies up to this, in metres, are those of RTK positions.
        /// </summary>
        public const double HighAccuracyMetres = 0.1;

        private List<RcdAlias> _aliases = new List<RcdAlias>();

        public override string Name => _("Display card (RCD)");

        public override string Description => _("Flags and logged elevations from a display's RCD folder");

        public string FolderDialogDescription => _("Choose the RCD folder of the display card");

        public static string NothingOnCardMessage => _("No logged data or flags were found in this folder.");

        /// <summary>
        /// The card's streams found by Scan; those selected are imported.
        /// </summary>
        public List<RcdAlias> Aliases
        {
            get => _aliases;
            private set => setValue(ref _aliases, value);
        }

        public string Scan(string filename, CancellationToken cancellationToken)
        {
            RcdCardModel model = RcdHelpers.GetModelForPath(filename);
            model.SetupStream?.Import();
            var aliases = new List<RcdAlias>();
            foreach (var flags in model.FieldFlagStreams)
            {
                flags.Import();
                aliases.Add(new RcdAlias(flags.Alias, true, flags.FlagSessionLayers.Count == 0));
            }
            foreach (var log in model.LogStreams)
            {
                cancellationToken.ThrowIfCancellationRequested();
                log.Import();
                aliases.Add(new RcdAlias(log.Alias, false, log.LogBlocks.Count == 0));
            }
            Aliases = aliases;
            return aliases.Count == 0 ? NothingOnCardMessage : null;
        }

        public override ImportResults Import(string filename, ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken)
        {
            var selected = Aliases.Where(a => a.IsSelected).Select(a => a.Name).ToList();
            var results = new ImportResults();
            if (selected.Count == 0)
                return results;

#pragma warning disable CS0618 // LogHelpers' card reading is what the display's SDK offers.
            var logs = LogHelpers.ImportElevationsFromRcd_Obsolete(filename, selected, Aliases.Any(a => a.IsFlags && a.IsSelected), cancellationToken, progressChanged);
#pragma warning restore CS0618
            if (logs == null)
                return results;

            var flags = new List<XYZPoint>();
            var layers = new List<(string name, List<XYZPoint> points, double maxVerticalError)>();
            foreach (var (metadata, columns) in logs)
            {
                if (metadata.Field == "Flag")
                {
                    // One row: west, south and the flag's name.
                    var row = columns[0];
                    var flag = new XYZPoint(parse(row[0]), parse(row[1]), 0) { HasZ = false };
                    flag.Exports["Name"] = row[2];
                    flags.Add(flag);
                }
                else
                {
                    layers.Add(readLog(metadata, columns));
                }
            }

            var first = flags.Concat(layers.SelectMany(l => l.points)).FirstOrDefault();
            if (first == null)
                return results;

            var wgs84 = KnownCoordinateSystems.Geographic.World.WGS1984;
            if (flags.Count > 0)
            {
                results.PointLayers.Add(new ImportPointsLayer(ImportPointsType.SafetyLocations,
                    new List<List<XYZPoint>> { ImportHelpers.ReprojectToUtm(flags, wgs84, UtmManager) }, _("Flags")));
            }
            foreach (var (name, points, maxVerticalError) in layers.Where(l => l.points.Count > 0))
            {
                results.PointLayers.Add(new ImportPointsLayer(ImportPointsType.ElevationPointsQualityTestOnly,
                    new List<List<XYZPoint>> { ImportHelpers.ReprojectToUtm(points, wgs84, UtmManager) }, name)
                {
                    MaxVerticalError = maxVerticalError,
                });
            }
            return results;
        }

        /// <summary>
        /// A log's columns follow its AvailableData: longitude, latitude and elevation first, then
        /// heading, horizontal and vertical accuracy. Elevations (and accuracies) in feet are turned
        /// into metres.
        /// </summary>
        private static (string, List<XYZPoint>, double) readLog(LogMetadata metadata, List<List<string>> columns)
        {
            string name = string.Join(" / ", new[] { metadata.Grower, metadata.Farm, metadata.Field, metadata.Task }.Where(s => !string.IsNullOrWhiteSpace(s)));
            var points = new List<XYZPoint>();
            if (columns.Count < 3)
                return (name, points, 0);
            double metres(int column) => metadata.AvailableData[column].Units?.Trim().StartsWith("ft", StringComparison.OrdinalIgnoreCase) == true ? 0.3048 : 1;

            int count = columns.Take(3).Min(c => c.Count);
            for (int i = 0; i < count; i++)
            {
                points.Add(new XYZPoint(parse(columns[0][i]), parse(columns[1][i]), parse(columns[2][i]) * metres(2)));
            }
            double maxVerticalError = columns.Count > 5 && columns[5].Count > 0 ? columns[5].Max(parse) * metres(5) : 0;
            // RTK accuracy counts as none, so only lower accuracy data is warned about.
            return (name, points, maxVerticalError <= HighAccuracyMetres ? 0 : maxVerticalError);
        }

        /// <summary>
        /// LogHelpers writes the numbers with the current culture.
        /// </summary>
        private static double parse(string text)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) ? value : 0;
        }
    }
}
