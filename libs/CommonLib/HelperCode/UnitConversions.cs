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
    

        /// <summary>
        /// Degrees to radians.
        /// </summary>
        public static double Deg2Rad(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        /// <summary>
        /// The point turned about the origin by the angle in degrees, clockwise for a positive
        /// angle as a compass bearing turns (Y pointing up, north): (0, 1) turned by 90 is (1, 0).
        /// </summary>
        public static System.Windows.Point RotatePointAroundOrigin(double angle, System.Windows.Point point)
        {
            var radians = Deg2Rad(angle);
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);
            return new System.Windows.Point(point.X * cos + point.Y * sin, -point.X * sin + point.Y * cos);
        }
    }
}
