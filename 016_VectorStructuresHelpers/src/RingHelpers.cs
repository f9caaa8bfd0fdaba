using Shapes2DHelper;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace VectorStructures.Helpers
{
    /// <summary>
    /// Containment and duplicate tests on rings (lists of points, closed or unclosed).
    /// </summary>
    public class RingHelpers
    {
        /// <summary>
        /// True when at least one point of ring lies inside boundary.
        /// </summary>
        public static bool BoundaryContainsAnyPoint(List<Point> boundary, List<Point> ring)
        {
            if (boundary == null || ring == null)
                return false;

            return ring.Any(p => PolygonMath.PointInPolygon(boundary, p));
        }

        /// <summary>
        /// True when ring has points and every one of them lies inside container.
        /// </summary>
        public static bool RingContainsAllPoints(List<Point> container, List<Point> ring)
        {
            if (container == null || ring == null || ring.Count == 0)
                return false;

            return ring.All(p => PolygonMath.PointInPolygon(container, p));
        }

        /// <summary>
        /// Returns a new list without the rings that repeat an earlier ring point for point. A
        /// closing point does not make two rings differ. Null rings are dropped.
        /// </summary>
        public static List<List<Point>> RemoveIdenticalRings(List<List<Point>> rings)
        {
            if (rings == null)
                return null;

            var outRings = new List<List<Point>>(rings.Count);
            foreach (var ring in rings)
            {
                if (ring == null)
                    continue;
                if (!outRings.Any(kept => sameRing(kept, ring)))
                    outRings.Add(ring);
            }
            return outRings;
        }

        private static bool sameRing(List<Point> ring1, List<Point> ring2)
        {
            int count1 = unclosedCount(ring1);
            int count2 = unclosedCount(ring2);
            if (count1 != count2)
                return false;

            for (int i = 0; i < count1; i++)
            {
                if (ring1[i] != ring2[i])
                    return false;
            }
            return true;
        }

        private static int unclosedCount(List<Point> ring)
        {
            int count = ring.Count;
            while (count > 1 && ring[count - 1] == ring[0])
                count--;
            return count;
        }
    }
}
