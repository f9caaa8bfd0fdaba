using System;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Geometry and angle calculations.
    /// </summary>
    public static class GeoCalcs
    {
        public static double Rad2Deg(double radians)
        {
            return radians * 180.0 / Math.PI;
        }
    }
}
