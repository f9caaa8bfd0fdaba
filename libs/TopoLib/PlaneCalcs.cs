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
    

        /// <summary>
        /// The bearing in degrees (clockwise from north, in (-180, 180]) of the steepest rise of
        /// the plane; 0 for a level plane.
        /// </summary>
        public static double CalculateDirectionOfMaxPositiveSlope(CommonLib.HelperCode.PlaneParameters plane)
        {
            if (plane.A == 0 && plane.B == 0)
            {
                return 0;
            }
            return Math.Atan2(plane.B / plane.C, plane.A / plane.C) * 180.0 / Math.PI;
        }

        /// <summary>
        /// The percent slope of the plane along its steepest rise (never negative).
        /// </summary>
        public static double CalculateMaximumPositivePercentSlope(CommonLib.HelperCode.PlaneParameters plane)
        {
            double north = plane.A / plane.C, east = plane.B / plane.C;
            return 100.0 * Math.Sqrt(north * north + east * east);
        }
    

        /// <summary>
        /// Coefficients [A, B, C] of the plane through three points (x, y in metres, x east, y
        /// north) with the given heights; NaN when the points lie on one line.
        /// </summary>
        public static double[] CalculatePlaneCoefficientsFromThreePoints(System.Windows.Point p0, System.Windows.Point p1, System.Windows.Point p2, double z0, double z1, double z2)
        {
            double ux = p1.X - p0.X, uy = p1.Y - p0.Y, uz = z1 - z0;
            double vx = p2.X - p0.X, vy = p2.Y - p0.Y, vz = z2 - z0;
            // The normal (u × v), scaled so its z part is 1.
            double nx = uy * vz - uz * vy;
            double ny = uz * vx - ux * vz;
            double nz = ux * vy - uy * vx;
            if (nz == 0)
            {
                return new[] { double.NaN, double.NaN, double.NaN };
            }
            double a = nx / nz, b = ny / nz;
            return new[] { a, b, z0 + a * p0.X + b * p0.Y };
        }
    }
}
