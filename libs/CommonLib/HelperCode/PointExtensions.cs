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
        public static List<Point> ToPoints(this IEnumerable<Point<int>> points)
        {
            return points.Select(p => p.ToPoint()).ToList();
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
