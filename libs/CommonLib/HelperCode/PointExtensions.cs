using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Conversions of point lists.
    /// </summary>
    public static class PointExtensions
    {
        /// <summary>
        /// The UTM point's longitude (X) and latitude (Y), for the zone, e.g. "55S".
        /// </summary>
        public static Point ConvertUtmToLl(this Point utm, string zoneNs)
        {
            return CoordsConvert.ConvertUtmToLl(utm, zoneNs);
        }

        /// <summary>
        /// The extent from minimum to maximum grown by factor and widened or heightened to the
        /// width/height aspect ratio, both around its centre. Returns its south-west (minimum)
        /// corner, and its size in adjustedSize.
        /// </summary>
        public static Point GetAdjustedExtent(this Point minimum, Point maximum, double aspectRatio, double factor, out Size adjustedSize)
        {
            double width = (maximum.X - minimum.X) * factor;
            double height = (maximum.Y - minimum.Y) * factor;
            if (aspectRatio > 0)
            {
                if (height * aspectRatio > width)
                    width = height * aspectRatio;
                else
                    height = width / aspectRatio;
            }
            adjustedSize = new Size(width, height);
            double cx = (minimum.X + maximum.X) / 2;
            double cy = (minimum.Y + maximum.Y) / 2;
            return new Point(cx - width / 2, cy - height / 2);
        }

        public static Vector ToVector(this Point point)
        {
            return new Vector(point.X, point.Y);
        }

        /// <summary>
        /// The point with the given height.
        /// </summary>
        public static System.Windows.Media.Media3D.Point3D To3D(this Point point, double z)
        {
            return new System.Windows.Media.Media3D.Point3D(point.X, point.Y, z);
        }

        /// <summary>
        /// The points in plan (X and Y).
        /// </summary>
        public static List<Point> ToPointsList(this IEnumerable<System.Windows.Media.Media3D.Point3D> points)
        {
            return points.Select(p => new Point(p.X, p.Y)).ToList();
        }

        public static bool HasNaN(this Point point)
        {
            return double.IsNaN(point.X) || double.IsNaN(point.Y);
        }

        /// <summary>
        /// The point turned about center clockwise by the angle in degrees, as Vector.Rotate turns.
        /// </summary>
        public static Point RotateAroundPoint(this Point point, Point center, double degrees)
        {
            return center + (point - center).Rotate(degrees);
        }

        /// <summary>
        /// The X and Y of a 3-D point.
        /// </summary>
        public static Point ToPoint(this System.Windows.Media.Media3D.Point3D point)
        {
            return new Point(point.X, point.Y);
        }

        public static List<Point> ToPoints(this IEnumerable<Point<int>> points)
        {
            return points.Select(p => p.ToPoint()).ToList();
        }

        /// <summary>
        /// The points as one flat array of coordinates: x0, y0, x1, y1, ...
        /// </summary>
        public static double[] PointListToSerialArray(this List<Point> points)
        {
            var result = new double[points.Count * 2];
            for (int i = 0; i < points.Count; i++)
            {
                result[i * 2] = points[i].X;
                result[i * 2 + 1] = points[i].Y;
            }
            return result;
        }

        /// <summary>
        /// The points without their heights.
        /// </summary>
        public static List<Point> To2dPoints(this IEnumerable<XYZPoint> points)
        {
            var result = new List<Point>();
            foreach (var p in points)
            {
                result.Add(new Point(p.X, p.Y));
            }
            return result;
        }

        public static List<Point> To2dPoints(this IEnumerable<XYZPoint<double>> points)
        {
            return points.Select(p => new Point(p.X, p.Y)).ToList();
        }
    }
}
