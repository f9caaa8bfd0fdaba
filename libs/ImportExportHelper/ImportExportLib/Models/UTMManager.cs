namespace ImportExportLib.Models
{
    /// <summary>
    /// The UTM zone and hemisphere an importer places its data in; unset until SetUtmZone is given
    /// a valid zone and "N" or "S".
    /// </summary>
    public class UTMManager
    {
        public int UTMZone { get; private set; }

        /// <summary>
        /// "N" or "S"; null while unset.
        /// </summary>
        public string UTMNS { get; private set; }

        /// <summary>
        /// UTM zones run from 1 to 60.
        /// </summary>
        public static bool IsUtmZone(int zone)
        {
            return CommonLib.HelperCode.CoordsConvert.IsUtmZone(zone);
        }

        /// <summary>
        /// An invalid zone or hemisphere leaves the manager unset.
        /// </summary>
        public void SetUtmZone(int zone, string utmNs)
        {
            var ns = utmNs?.Trim().ToUpperInvariant();
            if (IsUtmZone(zone) && (ns == "N" || ns == "S"))
            {
                UTMZone = zone;
                UTMNS = ns;
            }
            else
            {
                UTMZone = 0;
                UTMNS = null;
            }
        }

        public bool IsUTMZoneSet()
        {
            return IsUtmZone(UTMZone) && UTMNS != null;
        }
    }
}
