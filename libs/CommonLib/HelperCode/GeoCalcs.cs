using System;
using System.Collections.Generic;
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
        /// Straight-line distance between two points.
        /// </summary>
        public static double Distance(Point a, Point b)
        {
            return (b - a).Length;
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

        /// <summary>
        /// The point distance away from point along a compass bearing in degrees (0 north, 90 east).
        /// </summary>
        public static Point MovePoint(Point point, double bearingDegrees, double distance)
        {
            return point + HeadingVector(bearingDegrees, distance);
        }

        /// <summary>
        /// How far along the line from a to b the point lies, as a proportion of the line's length
        /// (its projection onto the line): 0 at a, 1 at b, below 0 or above 1 beyond the ends.
        /// 0 when a and b are the same point.
        /// </summary>
        public static double DotProduct(Point a, Point b, Point point)
        {
            var line = b - a;
            double lengthSquared = line.LengthSquared;
            return lengthSquared == 0 ? 0 : Vector.Multiply(point - a, line) / lengthSquared;
        }

        /// <summary>
        /// The compass bearing from one point to another in [0, 360): 0 north (+Y), 90 east (+X).
        /// </summary>
        public static double Points2Bearing(Point from, Point to)
        {
            double bearing = Rad2Deg(Math.Atan2(to.X - from.X, to.Y - from.Y));
            return bearing < 0 ? bearing + 360 : bearing;
        }

        /// <summary>
        /// The point turned about center by angleDegrees, counter-clockwise for a positive angle.
        /// </summary>
        public static Point RotatePointAroundPoint(Point point, Point center, double angleDegrees)
        {
            double radians = angleDegrees * Math.PI / 180.0;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            double dx = point.X - center.X;
            double dy = point.Y - center.Y;
            return new Point(center.X + dx * cos - dy * sin, center.Y + dx * sin + dy * cos);
        }

        /// <summary>
        /// The points turned about center by angleDegrees, counter-clockwise for a positive angle.
        /// </summary>
        public static List<Point> RotatePointsAroundPoint(List<Point> points, Point center, double angleDegrees)
        {
            var rotated = new List<Point>();
            foreach (var point in points)
            {
                rotated.Add(RotatePointAroundPoint(point, center, angleDegrees));
            }
            return rotated;
        }
    }
}
