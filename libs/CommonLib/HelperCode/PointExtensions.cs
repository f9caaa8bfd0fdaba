using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Conversions of grid points.
    /// </summary>
    public static class PointExtensions
    {
        public static List<Point> ToPoints(this IEnumerable<Point<int>> points)
        {
            return points.Select(p => p.ToPoint()).ToList();
        }
    }
}
