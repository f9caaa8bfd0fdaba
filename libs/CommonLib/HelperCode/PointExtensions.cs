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
        public static List<Point> To2dPoints(this IEnumerable<XYZPoint<double>> points)
        {
            return points.Select(p => new Point(p.X, p.Y)).ToList();
        }
    }
}
