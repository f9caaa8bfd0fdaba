/*
 * Turns a sequence of generic double points into XYZPoints lazily, each new point copying X, Y and
 * Z.
 */
using System.Collections.Generic;
using System.Linq;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Conversions of XYZPoint lists.
    /// </summary>
    public static class XYZPointHelpers
    {
        public static IEnumerable<XYZPoint> ToXYZPoints(this IEnumerable<XYZPoint<double>> points)
        {
            return points.Select(p => new XYZPoint(p));
        }
    }
}
