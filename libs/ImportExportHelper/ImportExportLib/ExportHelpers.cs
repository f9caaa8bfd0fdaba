using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MapLib;

namespace ImportExportLib
{
    /// <summary>
    /// What the exporters share: invariant number text and the rasters, markers and lines they are
    /// handed, with nulls left out.
    /// </summary>
    internal static class ExportHelpers
    {
        /// <summary>
        /// Invariant text with up to digits decimals, e.g. 101.25.
        /// </summary>
        public static string Number(double value, int digits = 4)
        {
            return value.ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The rasters that hold a grid.
        /// </summary>
        public static List<RasterStoreFast> WithGrid(IEnumerable<RasterStoreFast> rasters)
        {
            return (rasters ?? Enumerable.Empty<RasterStoreFast>()).Where(r => r?.GetGrid() != null).ToList();
        }

        /// <summary>
        /// The markers that have a position.
        /// </summary>
        public static List<PointLabel> WithPosition(IEnumerable<PointLabel> markers)
        {
            return (markers ?? Enumerable.Empty<PointLabel>()).Where(m => m?.Position != null).ToList();
        }

        /// <summary>
        /// The lines with at least one vertex.
        /// </summary>
        public static List<LineworkPath> WithVertices(IEnumerable<LineworkPath> linework)
        {
            return (linework ?? Enumerable.Empty<LineworkPath>()).Where(l => l?.Path != null && l.Path.Count > 0).ToList();
        }

        /// <summary>
        /// The UTM zone given, else the first raster's.
        /// </summary>
        public static (int zone, string ns) Zone(int utmZone, string utmNs, IEnumerable<RasterStoreFast> rasters)
        {
            var first = rasters?.FirstOrDefault(r => r != null);
            if (utmZone <= 0 && first != null)
            {
                utmZone = first.UTMZone;
            }
            if (string.IsNullOrEmpty(utmNs) && first != null)
            {
                utmNs = first.UTMNS;
            }
            return (utmZone, utmNs);
        }
    }
}
