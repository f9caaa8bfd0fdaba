using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Polyline geometry on points: lengths and distances of points to lines.
    /// </summary>
    public static class PolyLineUtils
    {
        /// <summary>
        /// Sum of the segment lengths. An open line is measured open; close it first to include the
        /// closing edge.
        /// </summary>
        public static double LengthOfPolyline(this List<Point> polyline)
        {
            double length = 0;
            if (polyline == null)
                return length;

            for (int i = 1; i < polyline.Count; i++)
            {
                length += (polyline[i] - polyline[i - 1]).Length;
            }
            return length;
        }

        /// <summary>
        /// Distance of point from the infinite line through lineStart and lineEnd. When both ends
        /// coincide, the distance to that point.
        /// </summary>
        public static double PerpendicularDistance(Point lineStart, Point lineEnd, Point point)
        {
            double dx = lineEnd.X - lineStart.X;
            double dy = lineEnd.Y - lineStart.Y;
            double baseLength = Math.Sqrt(dx * dx + dy * dy);
            if (baseLength == 0)
                return (point - lineStart).Length;

            double cross = dx * (point.Y - lineStart.Y) - dy * (point.X - lineStart.X);
            return Math.Abs(cross) / baseLength;
        }

        /// <summary>
        /// Squared distance of point from the infinite line through lineStart and lineEnd, in X and
        /// Y only.
        /// </summary>
        public static double PerpendicularDistance2DSquared(XYZPoint lineStart, XYZPoint lineEnd, XYZPoint point)
        {
            double dx = lineEnd.X - lineStart.X;
            double dy = lineEnd.Y - lineStart.Y;
            double px = point.X - lineStart.X;
            double py = point.Y - lineStart.Y;
            double baseSquared = dx * dx + dy * dy;
            if (baseSquared == 0)
                return px * px + py * py;

            double cross = dx * py - dy * px;
            return cross * cross / baseSquared;
        }

        /// <summary>
        /// Squared distance of point from the infinite 3-D line through lineStart and lineEnd.
        /// </summary>
        public static double PerpendicularDistance3DSquared(Point3D lineStart, Point3D lineEnd, Point3D point)
        {
            return perpendicularDistance3DSquared(lineStart.X, lineStart.Y, lineStart.Z, lineEnd.X, lineEnd.Y, lineEnd.Z, point.X, point.Y, point.Z);
        }

        public static double PerpendicularDistance3DSquared(XYZPoint lineStart, XYZPoint lineEnd, XYZPoint point)
        {
            return perpendicularDistance3DSquared(lineStart.X, lineStart.Y, lineStart.Z, lineEnd.X, lineEnd.Y, lineEnd.Z, point.X, point.Y, point.Z);
        }

        private static double perpendicularDistance3DSquared(double ax, double ay, double az, double bx, double by, double bz, double px, double py, double pz)
        {
            double dx = bx - ax, dy = by - ay, dz = bz - az;
            double vx = px - ax, vy = py - ay, vz = pz - az;
            double baseSquared = dx * dx + dy * dy + dz * dz;
            if (baseSquared == 0)
                return vx * vx + vy * vy + vz * vz;

            // |d x v|^2 / |d|^2
            double cx = dy * vz - dz * vy;
            double cy = dz * vx - dx * vz;
            double cz = dx * vy - dy * vx;
            return (cx * cx + cy * cy + cz * cz) / baseSquared;
        }
    }
}
