using System;
using System.Collections.Generic;
using System.Windows;

namespace MapLib
{
    /// <summary>
    /// AB guidance lines: the line through A and B and its parallels at whole multiples of the
    /// spacing, on both sides.
    /// </summary>
    public static class AbLines
    {
        /// <summary>
        /// Each guidance line that crosses the area of interest, as its two ends on the area's
        /// edge. The definition's key holds A and B, its value the spacing between lines; with no
        /// spacing only the AB line itself is given. Lines are ordered from the right side of A→B
        /// to the left.
        /// </summary>
        public static List<List<Point>> GetAbLinesFromAbLinesDefinition(KeyValuePair<Point[], double> definition, Rect areaOfInterest)
        {
            var lines = new List<List<Point>>();
            var ab = definition.Key;
            if (ab == null || ab.Length < 2 || areaOfInterest.IsEmpty)
            {
                return lines;
            }
            var a = ab[0];
            var direction = ab[1] - a;
            if (direction.Length == 0)
            {
                return lines;
            }
            direction.Normalize();
            // The left-hand normal of A→B: positive offsets lie to the left.
            var normal = new Vector(-direction.Y, direction.X);
            double spacing = definition.Value;

            int first = 0, last = 0;
            if (spacing > 0)
            {
                double min = double.MaxValue, max = double.MinValue;
                foreach (var corner in new[] { areaOfInterest.TopLeft, areaOfInterest.TopRight, areaOfInterest.BottomLeft, areaOfInterest.BottomRight })
                {
                    double offset = (corner - a) * normal;
                    min = Math.Min(min, offset);
                    max = Math.Max(max, offset);
                }
                first = (int)Math.Ceiling(min / spacing);
                last = (int)Math.Floor(max / spacing);
            }

            for (int k = first; k <= last; k++)
            {
                var origin = a + normal * (k * spacing);
                if (clip(origin, direction, areaOfInterest, out var start, out var end))
                {
                    lines.Add(new List<Point> { start, end });
                }
            }
            return lines;
        }

        /// <summary>
        /// Where the infinite line through origin along direction enters and leaves the rectangle.
        /// </summary>
        private static bool clip(Point origin, Vector direction, Rect rect, out Point start, out Point end)
        {
            double tMin = double.NegativeInfinity, tMax = double.PositiveInfinity;
            if (!clipAxis(origin.X, direction.X, rect.Left, rect.Right, ref tMin, ref tMax)
                || !clipAxis(origin.Y, direction.Y, rect.Top, rect.Bottom, ref tMin, ref tMax)
                || tMin > tMax)
            {
                start = end = default;
                return false;
            }
            start = origin + direction * tMin;
            end = origin + direction * tMax;
            return true;
        }

        private static bool clipAxis(double p, double d, double low, double high, ref double tMin, ref double tMax)
        {
            if (d == 0)
            {
                return p >= low && p <= high;
            }
            double t1 = (low - p) / d;
            double t2 = (high - p) / d;
            tMin = Math.Max(tMin, Math.Min(t1, t2));
            tMax = Math.Min(tMax, Math.Max(t1, t2));
            return true;
        }
    }
}
