using System;
using System.Collections.Generic;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Rings as lists of points. A ring may be stored closed (last point equal to the first) or
    /// unclosed; the area sums wrap from the last point to the first either way.
    /// </summary>
    public static class PolygonUtils
    {
        /// <summary>
        /// Removes the repeated closing point(s) from the end of the ring, in place. Returns true if
        /// the ring was closed.
        /// </summary>
        public static bool UnclosePolygon(this List<Point> polygon)
        {
            if (polygon == null || polygon.Count < 2)
                return false;

            bool wasClosed = false;
            while (polygon.Count > 1 && polygon[0] == polygon[polygon.Count - 1])
            {
                polygon.RemoveAt(polygon.Count - 1);
                wasClosed = true;
            }
            return wasClosed;
        }

        /// <summary>
        /// Shoelace sum with Y pointing up: positive for counter-clockwise rings.
        /// </summary>
        public static double SignedPolygonArea(IList<Point> polygon)
        {
            if (polygon == null || polygon.Count < 3)
                return 0;

            double sum = 0;
            for (int i = 0; i < polygon.Count; i++)
            {
                Point p = polygon[i];
                Point q = polygon[(i + 1) % polygon.Count];
                sum += p.X * q.Y - q.X * p.Y;
            }
            return sum / 2;
        }

        public static double PolygonArea(IList<Point> polygon)
        {
            return Math.Abs(SignedPolygonArea(polygon));
        }

        /// <summary>
        /// True when the ring turns clockwise with Y pointing up (negative shoelace area).
        /// </summary>
        public static bool IsClockwise(this IList<Point> polygon)
        {
            return SignedPolygonArea(polygon) < 0;
        }
    

        /// <summary>
        /// A copy of the ring, unclosed, without repeated consecutive points, turning clockwise
        /// (Y pointing up).
        /// </summary>
        public static List<Point> NormalizePolygonClockwise(IEnumerable<Point> polygon)
        {
            var ring = new List<Point>();
            if (polygon == null)
                return ring;
            foreach (var point in polygon)
            {
                if (ring.Count == 0 || ring[ring.Count - 1] != point)
                    ring.Add(point);
            }
            ring.UnclosePolygon();
            if (ring.Count >= 3 && !ring.IsClockwise())
                ring.Reverse();
            return ring;
        }
    }
}
