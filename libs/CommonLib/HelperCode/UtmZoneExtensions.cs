namespace CommonLib.HelperCode
{
    /// <summary>
    /// UTM zone checks written as calls on the zone number.
    /// </summary>
    public static class UtmZoneExtensions
    {
        /// <summary>
        /// True for the zone numbers 1 to 60.
        /// </summary>
        public static bool IsUtmZone(this int zone)
        {
            return CoordsConvert.IsUtmZone(zone);
        }
    }
}
