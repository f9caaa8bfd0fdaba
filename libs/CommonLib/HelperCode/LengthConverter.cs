using System.Globalization;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Lengths as text in the chosen length unit.
    /// </summary>
    public static class LengthConverter
    {
        /// <summary>
        /// The length given in metres, in the chosen unit with decimals decimals, with the unit's
        /// abbreviation when useShortName, e.g. "12.50 m" or "12.50m".
        /// </summary>
        public static string MetersTo(double meters, int decimals, bool useShortName = false, bool includeSpaceBeforeShortName = false)
        {
            var text = meters.Meters2ChosenLengthUnits().ToString("F" + decimals, CultureInfo.CurrentCulture);
            if (!useShortName)
            {
                return text;
            }
            return text + (includeSpaceBeforeShortName ? " " : string.Empty) + Units.CurrentLengthUnitAbbreviation();
        }
    }
}
