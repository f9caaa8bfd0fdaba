using System;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Angle unit conversions and compass labels.
    /// </summary>
    public static class UnitConversions
    {
        private static readonly string[] CARDINAL_MARKS =
            { "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW" };

        /// <summary>
        /// Radians to degrees.
        /// </summary>
        public static double Rad2Deg(this double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        /// <summary>
        /// The 16-point compass label of a bearing in degrees (clockwise from north), e.g. 100 gives
        /// "E" and -45 gives "NW".
        /// </summary>
        public static string GetCardinalMark(double bearing)
        {
            if (double.IsNaN(bearing) || double.IsInfinity(bearing))
                return string.Empty;
            double normalized = ((bearing % 360) + 360) % 360;
            int index = (int)Math.Round(normalized / 22.5) % CARDINAL_MARKS.Length;
            return CARDINAL_MARKS[index];
        }
    }
}
