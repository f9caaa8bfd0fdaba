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
            return Length(polyline);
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

        /// <summary>
        /// Sum of the segment lengths.
        /// </summary>
        public static double Length(this IList<Point> polyline)
        {
            double length = 0;
            for (int i = 1; i < (polyline?.Count ?? 0); i++)
            {
                length += (polyline[i] - polyline[i - 1]).Length;
            }
            return length;
        }

        /// <summary>
        /// The point at fraction f of the way from a to b.
        /// </summary>
        public static Point Interpolate(Point a, Point b, double f)
        {
            return a + f * (b - a);
        }

        /// <summary>
        /// Unit vector at right angles to the segment from p0 to p1, pointing to its right.
        /// </summary>
        public static Vector GetUnitSideStep(Point p0, Point p1)
        {
            var side = new Vector(p1.Y - p0.Y, p0.X - p1.X);
            side.Normalize();
            return side;
        }

        /// <summary>
        /// The point of segment a-b nearest to p (of the infinite line through them when
        /// isSegment is false).
        /// </summary>
        private static Point nearestPointOnSegment(Point a, Point b, Point p, bool isSegment = true)
        {
            var d = b - a;
            double length2 = d.LengthSquared;
            if (length2 == 0)
                return a;
            double t = Vector.Multiply(p - a, d) / length2;
            if (isSegment)
                t = Math.Max(0, Math.Min(1, t));
            return a + t * d;
        }

        /// <summary>
        /// Distance of p from the segment a-b, or from the infinite line through them when
        /// isSegment is false.
        /// </summary>
        public static double DistanceOfPointToLine(Point a, Point b, Point p, bool isSegment)
        {
            return (p - nearestPointOnSegment(a, b, p, isSegment)).Length;
        }

        /// <summary>
        /// Shortest distance from p to the polyline; a single point gives the distance to it.
        /// </summary>
        public static double DistanceToLine(this IEnumerable<Point> line, Point p)
        {
            double best = double.PositiveInfinity;
            bool first = true;
            Point previous = default;
            foreach (var point in line)
            {
                double distance = first ? (p - point).Length : DistanceOfPointToLine(previous, point, p, true);
                best = Math.Min(best, distance);
                previous = point;
                first = false;
            }
            return best;
        }

        /// <summary>
        /// The segment of the line nearest to p, with the index of its first point.
        /// </summary>
        public static (Point, Point) GetNearestSegmentOfLine(List<Point> line, Point p, out int index)
        {
            index = -1;
            if (line == null || line.Count == 0)
                return (default, default);
            if (line.Count == 1)
            {
                index = 0;
                return (line[0], line[0]);
            }
            double best = double.PositiveInfinity;
            for (int i = 0; i < line.Count - 1; i++)
            {
                double distance = DistanceOfPointToLine(line[i], line[i + 1], p, true);
                if (distance < best)
                {
                    best = distance;
                    index = i;
                }
            }
            return (line[index], line[index + 1]);
        }

        public static Point GetNearestPointOnLine(List<Point> line, Point p)
        {
            return GetNearestPointAndSegmentOnLine(line, p).Item1;
        }

        /// <summary>
        /// The point of the line nearest to p and the segment it lies on.
        /// </summary>
        public static (Point, (Point, Point)) GetNearestPointAndSegmentOnLine(List<Point> line, Point p)
        {
            var segment = GetNearestSegmentOfLine(line, p, out _);
            return (nearestPointOnSegment(segment.Item1, segment.Item2, p), segment);
        }

        /// <summary>
        /// The first point, going along line a, where it crosses or touches line b, with the
        /// segments of a and of b it lies on. Without one, all three are default.
        /// </summary>
        public static (Point, (Point, Point), (Point, Point)) FindIntersection(List<Point> a, List<Point> b)
        {
            for (int i = 0; i < a.Count - 1; i++)
            {
                double bestT = double.PositiveInfinity;
                int bestJ = -1;
                for (int j = 0; j < b.Count - 1; j++)
                {
                    if (segmentIntersection(a[i], a[i + 1], b[j], b[j + 1], out double t) && t < bestT)
                    {
                        bestT = t;
                        bestJ = j;
                    }
                }
                if (bestJ >= 0)
                {
                    var point = a[i] + bestT * (a[i + 1] - a[i]);
                    return (point, (a[i], a[i + 1]), (b[bestJ], b[bestJ + 1]));
                }
            }
            return (default, (default, default), (default, default));
        }

        /// <summary>
        /// Whether segments p1-p2 and q1-q2 share a point; t is the first such point's fraction
        /// along p1-p2.
        /// </summary>
        private static bool segmentIntersection(Point p1, Point p2, Point q1, Point q2, out double t)
        {
            const double eps = 1e-12;
            t = double.NaN;
            var r = p2 - p1;
            var s = q2 - q1;
            var qp = q1 - p1;
            double denominator = Vector.CrossProduct(r, s);
            double rr = r.LengthSquared;
            if (Math.Abs(denominator) > eps)
            {
                double tt = Vector.CrossProduct(qp, s) / denominator;
                double u = Vector.CrossProduct(qp, r) / denominator;
                if (tt < -eps || tt > 1 + eps || u < -eps || u > 1 + eps)
                    return false;
                t = Math.Max(0, Math.Min(1, tt));
                return true;
            }
            if (Math.Abs(Vector.CrossProduct(qp, r)) > eps)
                return false;
            // Parallel on one line: the overlap's start along p1-p2.
            if (rr == 0)
            {
                if (DistanceOfPointToLine(q1, q2, p1, true) > eps)
                    return false;
                t = 0;
                return true;
            }
            double t0 = Vector.Multiply(qp, r) / rr;
            double t1 = Vector.Multiply(q2 - p1, r) / rr;
            double start = Math.Max(0, Math.Min(t0, t1));
            double end = Math.Min(1, Math.Max(t0, t1));
            if (start > end + eps)
                return false;
            t = start;
            return true;
        }

        /// <summary>
        /// The cells of the path with cells added between any two further apart than maxLength,
        /// so that no step is longer.
        /// </summary>
        public static IEnumerable<Point<int>> LimitSegmentLength(List<Point<int>> points, double maxLength)
        {
            for (int i = 0; i < points.Count; i++)
            {
                if (i > 0 && maxLength > 0)
                {
                    var from = points[i - 1].ToPoint();
                    var to = points[i].ToPoint();
                    int pieces = (int)Math.Ceiling((to - from).Length / maxLength);
                    for (int k = 1; k < pieces; k++)
                    {
                        var added = new Point<int>(Interpolate(from, to, (double)k / pieces));
                        if (added != points[i - 1] && added != points[i])
                            yield return added;
                    }
                }
                yield return points[i];
            }
        }

        /// <summary>
        /// Coordinates of p relative to the polyline: X is the distance along the line to the
        /// foot of p on its nearest segment, Y the signed distance from the line, positive on the
        /// right. The first and last segments are taken as running on past the line's ends.
        /// </summary>
        public static Point GetLineCoordinates(this List<Point> line, Point p)
        {
            GetNearestSegmentOfLine(line, p, out int index);
            if (index < 0 || line.Count < 2)
                return new Point(0, line.Count == 1 ? (p - line[0]).Length : 0);

            double along = 0;
            for (int i = 0; i < index; i++)
                along += (line[i + 1] - line[i]).Length;

            var a = line[index];
            var d = line[index + 1] - a;
            double length = d.Length;
            if (length == 0)
                return new Point(along, (p - a).Length);
            double projected = Vector.Multiply(p - a, d) / (length * length);
            double t = projected;
            if (index > 0)
                t = Math.Max(0, t);
            if (index < line.Count - 2)
                t = Math.Min(1, t);
            double side = -Vector.CrossProduct(d, p - a) / length;
            // Past a bend the foot is the vertex, and the offset is the distance to it.
            double offset = t == projected ? side : Math.Sign(side) * (p - (a + t * d)).Length;
            return new Point(along + t * length, offset);
        }

        /// <summary>
        /// True when point lies within threshold of the straight line through lineStart and
        /// lineEnd (of lineStart itself when the two are the same), i.e. the three are in a row.
        /// </summary>
        public static bool IsColinear(Point point, Point lineStart, Point lineEnd, double threshold)
        {
            return PerpendicularDistance(lineStart, lineEnd, point) <= threshold;
        }

        /// <summary>
        /// The furthest any of the points lies from the line on its left (negative) side and on
        /// its right (positive) side, each at least 0.
        /// </summary>
        public static (double, double) MaxDistancesToLine(this List<Point> line, List<Point> points)
        {
            double negative = 0, positive = 0;
            foreach (var point in points)
            {
                double offset = line.GetLineCoordinates(point).Y;
                if (offset < 0)
                    negative = Math.Max(negative, -offset);
                else
                    positive = Math.Max(positive, offset);
            }
            return (negative, positive);
        }
    }
}
