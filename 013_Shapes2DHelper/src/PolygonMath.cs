using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Shapes2DHelper
{
    /// <summary>
    /// Containment, crossing and sampling tests on rings. A ring may be stored closed or unclosed;
    /// the edge from the last point back to the first is always part of it.
    /// </summary>
    public static class PolygonMath
    {
        /// <summary>
        /// Even-odd ray test. Points exactly on an edge may fall either way.
        /// </summary>
        public static bool PointInPolygon(IList<Point> polygon, Point point)
        {
            if (polygon == null || polygon.Count < 3)
                return false;

            bool inside = false;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                Point a = polygon[i];
                Point b = polygon[j];
                // Half-open rule on Y, so a vertex on the ray is counted once.
                if ((a.Y > point.Y) != (b.Y > point.Y))
                {
                    double xCross = a.X + (point.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                    if (point.X < xCross)
                        inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// True when any coordinate is NaN or infinite.
        /// </summary>
        public static bool PolygonContainsInvalidPoints(List<Point> polygon)
        {
            if (polygon == null)
                return false;

            return polygon.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y));
        }

        /// <summary>
        /// True when the two rings overlap: an edge of one crosses an edge of the other, or one
        /// lies inside the other.
        /// </summary>
        public static bool RingsIntersect(List<Point> ring1, List<Point> ring2)
        {
            if (ring1 == null || ring2 == null || ring1.Count == 0 || ring2.Count == 0)
                return false;

            Rect box1 = boundingBox(ring1);
            Rect box2 = boundingBox(ring2);
            if (!box1.IntersectsWith(box2))
                return false;

            for (int i = 0; i < ring1.Count; i++)
            {
                Point a1 = ring1[i];
                Point a2 = ring1[(i + 1) % ring1.Count];
                for (int j = 0; j < ring2.Count; j++)
                {
                    if (segmentsIntersect(a1, a2, ring2[j], ring2[(j + 1) % ring2.Count]))
                        return true;
                }
            }

            // No edges cross, so either one ring holds the other or they are apart.
            return PointInPolygon(ring1, ring2[0]) || PointInPolygon(ring2, ring1[0]);
        }

        /// <summary>
        /// The points where the infinite line through lineStart and lineEnd crosses the ring's
        /// edges, ordered from lineStart towards lineEnd. A crossing at a vertex is listed once.
        /// </summary>
        public static List<Point> PointsWhereLineIntersectsPolygon(Point lineStart, Point lineEnd, List<Point> polygon)
        {
            var crossings = new List<Tuple<double, Point>>();
            if (polygon == null || polygon.Count < 2)
                return new List<Point>();

            Vector dir = lineEnd - lineStart;
            if (dir.LengthSquared == 0)
                return new List<Point>();

            for (int i = 0; i < polygon.Count; i++)
            {
                Point a = polygon[i];
                Point b = polygon[(i + 1) % polygon.Count];
                if (a == b)
                    continue;

                // Signed side of each edge end against the line.
                double sa = Vector.CrossProduct(dir, a - lineStart);
                double sb = Vector.CrossProduct(dir, b - lineStart);
                // Half-open on the edge (start included, end excluded when both are not on the
                // line) so a crossing through a vertex is found once.
                if ((sa > 0) == (sb > 0) && sa != 0)
                    continue;
                if (sa == 0 && sb == 0)
                    continue;
                if (sb == 0)
                    continue;

                double t = sa / (sa - sb);
                Point p = a + t * (b - a);
                double along = Vector.Multiply(p - lineStart, dir) / dir.LengthSquared;
                crossings.Add(Tuple.Create(along, p));
            }

            return crossings.OrderBy(c => c.Item1).Select(c => c.Item2).ToList();
        }

        /// <summary>
        /// Points on a grid of the given spacing that lie inside the ring. The grid is turned to
        /// run along the ring's longest edge, and each row is filled between the ring's crossings
        /// (scan-line fill). Points sit at the centres of the grid cells.
        /// </summary>
        public static List<Point> GetPointsWithinPolygonByScanLineOblique(List<Point> polygon, double spacing)
        {
            var result = new List<Point>();
            if (polygon == null || polygon.Count < 3 || !(spacing > 0))
                return result;

            // Direction of the longest edge, closing edge included.
            double bestLength = -1;
            Vector axis = new Vector(1, 0);
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector edge = polygon[(i + 1) % polygon.Count] - polygon[i];
                if (edge.Length > bestLength)
                {
                    bestLength = edge.Length;
                    axis = edge;
                }
            }
            if (bestLength <= 0)
                return result;
            axis.Normalize();
            Vector across = new Vector(-axis.Y, axis.X);
            Point origin = polygon[0];

            // The ring in grid coordinates: u along the axis, v across it.
            var local = polygon.Select(p => new Point(Vector.Multiply(p - origin, axis), Vector.Multiply(p - origin, across))).ToList();
            double minU = local.Min(p => p.X);
            double minV = local.Min(p => p.Y);
            double maxV = local.Max(p => p.Y);

            var crossings = new List<double>();
            for (double v = minV + spacing / 2; v < maxV; v += spacing)
            {
                crossings.Clear();
                for (int i = 0, j = local.Count - 1; i < local.Count; j = i++)
                {
                    Point a = local[i];
                    Point b = local[j];
                    if ((a.Y > v) != (b.Y > v))
                        crossings.Add(a.X + (v - a.Y) * (b.X - a.X) / (b.Y - a.Y));
                }
                crossings.Sort();

                // Crossings pair up as entry and exit.
                for (int c = 0; c + 1 < crossings.Count; c += 2)
                {
                    double firstColumn = Math.Ceiling((crossings[c] - minU - spacing / 2) / spacing);
                    for (double u = minU + spacing / 2 + firstColumn * spacing; u <= crossings[c + 1]; u += spacing)
                    {
                        result.Add(origin + u * axis + v * across);
                    }
                }
            }
            return result;
        }

        private static Rect boundingBox(List<Point> ring)
        {
            double minX = ring.Min(p => p.X), maxX = ring.Max(p => p.X);
            double minY = ring.Min(p => p.Y), maxY = ring.Max(p => p.Y);
            return new Rect(new Point(minX, minY), new Point(maxX, maxY));
        }

        private static bool segmentsIntersect(Point p1, Point p2, Point q1, Point q2)
        {
            double d1 = Vector.CrossProduct(q2 - q1, p1 - q1);
            double d2 = Vector.CrossProduct(q2 - q1, p2 - q1);
            double d3 = Vector.CrossProduct(p2 - p1, q1 - p1);
            double d4 = Vector.CrossProduct(p2 - p1, q2 - p1);

            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
                return true;

            // Touching ends or collinear overlap.
            return (d1 == 0 && onSegment(q1, q2, p1)) || (d2 == 0 && onSegment(q1, q2, p2)) ||
                   (d3 == 0 && onSegment(p1, p2, q1)) || (d4 == 0 && onSegment(p1, p2, q2));
        }

        private static bool onSegment(Point a, Point b, Point p)
        {
            return p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X) &&
                   p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);
        }
    }
}
