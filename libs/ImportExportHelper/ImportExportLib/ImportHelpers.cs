using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media;
using CommonLib.HelperCode;
using DotSpatial.Projections;
using ImportExportLib.DotSpatial;
using ImportExportLib.Models;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    public static class ImportHelpers
    {
        private static readonly (string name, byte r, byte g, byte b)[] _namedColors =
        {
            ("Black", 0, 0, 0),
            ("White", 255, 255, 255),
            ("Grey", 128, 128, 128),
            ("Red", 255, 0, 0),
            ("Green", 0, 160, 0),
            ("Blue", 0, 0, 255),
            ("Yellow", 255, 255, 0),
            ("Orange", 255, 165, 0),
            ("Purple", 128, 0, 128),
            ("Cyan", 0, 255, 255),
            ("Magenta", 255, 0, 255),
            ("Brown", 139, 69, 19),
        };

        /// <summary>
        /// The name of the nearest plain colour, as a suffix for a layer name, e.g. " (Red)".
        /// </summary>
        public static string GetLineNameByColor(Color color)
        {
            string best = null;
            double bestDistance = double.MaxValue;
            foreach (var (name, r, g, b) in _namedColors)
            {
                double distance = Math.Pow(color.R - r, 2) + Math.Pow(color.G - g, 2) + Math.Pow(color.B - b, 2);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = name;
                }
            }
            return " (" + _(best) + ")";
        }

        /// <summary>
        /// The UTM zone named by the projection file beside a data file (same name, extension
        /// .prj), in WKT ("..._UTM_Zone_55S", "MGA zone 55") or proj4 ("+proj=utm +zone=55
        /// +south") form. False when there is no such file or it names no UTM zone.
        /// </summary>
        public static bool TryReadUtmZoneFromPrj(string dataFilename, out int zone, out string utmNs)
        {
            zone = 0;
            utmNs = null;
            var prjFile = Path.ChangeExtension(dataFilename, ".prj");
            if (!File.Exists(prjFile))
                return false;
            var text = File.ReadAllText(prjFile);

            var match = Regex.Match(text, @"UTM[ _]*Zone[ _]*(\d{1,2})\s*([NS])?(?![A-Za-z])", RegexOptions.IgnoreCase);
            bool mga = false;
            if (!match.Success)
            {
                match = Regex.Match(text, @"MGA[ _]*zone[ _]*(\d{1,2})", RegexOptions.IgnoreCase);
                mga = match.Success;
            }
            if (!match.Success)
                match = Regex.Match(text, @"\+proj=utm\s+\+zone=(\d{1,2})", RegexOptions.IgnoreCase);
            if (!match.Success)
                return false;

            zone = int.Parse(match.Groups[1].Value);
            if (match.Groups.Count > 2 && match.Groups[2].Success)
                utmNs = match.Groups[2].Value.ToUpperInvariant();
            else if (mga || Regex.IsMatch(text, @"\+south|\bSouth(ern)?\b|False_Northing""?\s*,\s*10000000", RegexOptions.IgnoreCase))
                utmNs = "S";
            else
                utmNs = "N";
            return Models.UTMManager.IsUtmZone(zone);
        }

        /// <summary>
        /// The points moved from the source projection into the manager's UTM zone, keeping each
        /// point's HasZ and Exports; the same list when the source is null or already that zone.
        /// A manager without a zone is given the source's UTM zone, or a geographic first point's.
        /// </summary>
        public static List<XYZPoint> ReprojectToUtm(List<XYZPoint> points, ProjectionInfo source, UTMManager utmManager)
        {
            if (source == null || points.Count == 0)
                return points;
            if (!utmManager.IsUTMZoneSet())
                utmManager.SetUtmZone(source.Zone ?? CoordsConvert.GetUtmZone(points[0].Y, points[0].X),
                    source.Zone == null ? CoordsConvert.GetUtmNS(points[0].Y, points[0].X) : source.IsSouth ? "S" : "N");
            var target = DotSpatialHelpers.GetUTMProjectionInfo(utmManager.UTMZone, utmManager.UTMNS);
            if (source.ToEsriString() == target.ToEsriString())
                return points;

            var moved = DotSpatialHelpers.Reproject(points, source, target);
            for (int i = 0; i < moved.Count; i++)
            {
                moved[i].HasZ = points[i].HasZ;
                foreach (var export in points[i].Exports)
                    moved[i].Exports[export.Key] = export.Value;
            }
            return moved;
        }

        /// <summary>
        /// Metres in one of the projection picker's length units ("Meters", "Feet", "US Survey
        /// Feet").
        /// </summary>
        public static double MetersPerUnit(string unit)
        {
            switch (unit)
            {
                case "Feet":
                    return 0.3048;
                case "US Survey Feet":
                    return 1200.0 / 3937.0;
                default:
                    return 1;
            }
        }
    }
}
