using System;

namespace TopoLib
{
    /// <summary>
    /// Maths on planes given by coefficients [A, B, C] of A·x + B·y + z = C, i.e. z = C - A·x - B·y,
    /// with x east and y north in metres. (A, B, 1) is then the plane's normal, and (A, B) points
    /// downhill.
    /// </summary>
    public static class PlaneCalcs
    {
        /// <summary>
        /// The bearing in degrees (clockwise from north) of the steepest descent of the plane; 0 for a
        /// level plane. The result lies in (-180, 180].
        /// </summary>
        public static double CalculateDirectionOfMaxSlopeFromPlaneCoefficients(double[] planeCoefficients)
        {
            double a = planeCoefficients[0];
            double b = planeCoefficients[1];
            if (a == 0 && b == 0)
            {
                return 0;
            }
            return Math.Atan2(a, b) * 180.0 / Math.PI;
        }

        /// <summary>
        /// The percent slope of the plane walking along the bearing (degrees clockwise from north):
        /// positive uphill, negative downhill.
        /// </summary>
        public static double CalculatePercentSlopeAlongBearing(double[] planeCoefficients, double bearingDegrees)
        {
            double radians = bearingDegrees * Math.PI / 180.0;
            double dzds = -planeCoefficients[0] * Math.Sin(radians) - planeCoefficients[1] * Math.Cos(radians);
            return 100.0 * dzds;
        }
    }
}
