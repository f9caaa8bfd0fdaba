using System;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Geometry and angle calculations.
    /// </summary>
    public static class GeoCalcs
    {
        public static double Rad2Deg(double radians)
        {
            return UnitConversions.Rad2Deg(radians);
        }

        /// <summary>
        /// A vector of the given length pointing along a compass heading in degrees: 0 is north (+Y),
        /// 90 east (+X).
        /// </summary>
        public static Vector HeadingVector(double headingDegrees, double length)
        {
            double radians = headingDegrees * Math.PI / 180.0;
            return new Vector(Math.Sin(radians) * length, Math.Cos(radians) * length);
        }
    }
}
