using System;
using System.Windows;
using System.Windows.Media.Media3D;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Directions and turns of 2-D vectors. Angles are in degrees, measured clockwise from +Y like
    /// compass headings (0 along +Y, 90 along +X).
    /// </summary>
    public static class VectorExtensions
    {
        /// <summary>
        /// The vector turned clockwise by the angle: (0, 1) turned by 90 is (1, 0).
        /// </summary>
        public static Vector Rotate(this Vector vector, double degrees)
        {
            double radians = degrees * Math.PI / 180.0;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            return new Vector((vector.X * cos) + (vector.Y * sin), (vector.Y * cos) - (vector.X * sin));
        }

        /// <summary>
        /// The vector's direction, 0 up to 360 degrees clockwise from +Y.
        /// </summary>
        public static double ToDegrees(this Vector vector)
        {
            double degrees = Math.Atan2(vector.X, vector.Y) * 180.0 / Math.PI;
            return degrees < 0 ? degrees + 360 : degrees;
        }

        /// <summary>
        /// The vector's direction as ToDegrees gives it, in radians.
        /// </summary>
        public static double ToRadians(this Vector vector)
        {
            return vector.ToDegrees() * Math.PI / 180.0;
        }

        public static Point ToPoint(this Vector vector)
        {
            return new Point(vector.X, vector.Y);
        }

        /// <summary>
        /// The X and Y of a 3-D vector.
        /// </summary>
        public static Vector To2D(this Vector3D vector)
        {
            return new Vector(vector.X, vector.Y);
        }

        /// <summary>
        /// The 3-D vector with X and Y turned clockwise by the angle as Rotate does; Z stays.
        /// </summary>
        public static Vector3D RotateIn2d(this Vector3D vector, double degrees)
        {
            var turned = vector.To2D().Rotate(degrees);
            return new Vector3D(turned.X, turned.Y, vector.Z);
        }
    }
}
