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
        public static double Length(this IEnumerable<Point> points)
        {
            var polyline = points as IList<Point> ?? (points == null ? null : new List<Point>(points));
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
        /// The Y of the line at x, read linearly between the points on either side; the points
        /// run in increasing X. Beyond the ends the end point's Y is returned. index is the index
        /// of the point at or before x (-1 before the first); NaN for an empty line.
        /// </summary>
        public static double InterpolateForY(List<Point> line, double x, out int index)
        {
            index = -1;
            if (line == null || line.Count == 0)
                return double.NaN;
            if (x <= line[0].X)
            {
                index = x < line[0].X ? -1 : 0;
                return line[0].Y;
            }
            for (int i = 1; i < line.Count; i++)
            {
                if (x <= line[i].X)
                {
                    index = i - 1;
                    var a = line[i - 1];
                    var b = line[i];
                    if (b.X == a.X)
                        return b.Y;
                    return a.Y + (x - a.X) / (b.X - a.X) * (b.Y - a.Y);
                }
            }
            index = line.Count - 1;
            return line[line.Count - 1].Y;
        }

        /// <summary>
        /// The direction from one point to another in degrees, measured clockwise from +Y (0 to
        /// +Y, 90 to +X), as Vector.Rotate turns; 0 for equal points.
        /// </summary>
        public static double DegreeFromPointToPoint(Point from, Point to)
        {
            return new Vector(to.X - from.X, to.Y - from.Y).ToDegrees();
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
        /// The point of the segment a-b nearest to p.
        /// </summary>
        public static Point GetNearestPointOnLineSegment(Point a, Point b, Point p)
        {
            return nearestPointOnSegment(a, b, p, true);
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
        public static (Point, (Point, Point)) GetNearestPointAndSegmentOnLine(List<Point> line, Point p, out int index)
        {
            var segment = GetNearestSegmentOfLine(line, p, out index);
            return (nearestPointOnSegment(segment.Item1, segment.Item2, p), segment);
        }

        /// <summary>
        /// Where segment a1-a2 crosses or touches segment b1-b2; null when they do not meet (or are
        /// parallel).
        /// </summary>
        public static Point? FindIntersectionOfLineSegmentWithLineSegment(Point a1, Point a2, Point b1, Point b2)
        {
            var da = a2 - a1;
            var db = b2 - b1;
            var denominator = da.X * db.Y - da.Y * db.X;
            if (denominator == 0)
                return null;
            var ab = b1 - a1;
            var t = (ab.X * db.Y - ab.Y * db.X) / denominator;
            var u = (ab.X * da.Y - ab.Y * da.X) / denominator;
            if (t < 0 || t > 1 || u < 0 || u > 1)
                return null;
            return a1 + t * da;
        }

        /// <summary>
        /// The points with points added between any two further apart than maxLength, so that no
        /// segment is longer.
        /// </summary>
        public static IEnumerable<Point> LimitSegmentLength(this IEnumerable<Point> points, double maxLength)
        {
            var first = true;
            var previous = default(Point);
            foreach (var point in points)
            {
                if (!first && maxLength > 0)
                {
                    int pieces = (int)Math.Ceiling((point - previous).Length / maxLength);
                    for (int k = 1; k < pieces; k++)
                        yield return Interpolate(previous, point, (double)k / pieces);
                }
                yield return point;
                previous = point;
                first = false;
            }
        }

        /// <summary>
        /// Smooths a line in place by running an exponential moving average along it and then back
        /// again: each point moves towards the smoothed point before it by the forward factor (and
        /// then towards the one after it by the backward factor), 0 keeping it and 1 taking that
        /// point. The end points stay.
        /// </summary>
        public static void SmoothPointsTwoWay(ref Point[] points, double forwardFactor, double backwardFactor)
        {
            if (points == null || points.Length < 3)
                return;
            forwardFactor = Math.Max(0, Math.Min(1, forwardFactor));
            backwardFactor = Math.Max(0, Math.Min(1, backwardFactor));
            var result = (Point[])points.Clone();
            for (int i = 1; i < result.Length - 1; i++)
                result[i] = Interpolate(result[i], result[i - 1], forwardFactor);
            for (int i = result.Length - 2; i > 0; i--)
                result[i] = Interpolate(result[i], result[i + 1], backwardFactor);
            points = result;
        }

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

        /// <summary>
        /// The point the given distance along the line from its start; the start for a distance
        /// below 0, the end for one past the line's length.
        /// </summary>
        public static Point PointAtDistanceAlongLine(this IEnumerable<Point> points, double distance)
        {
            var line = points as IList<Point> ?? new List<Point>(points ?? new Point[0]);
            if (line == null || line.Count == 0)
                throw new ArgumentException("The line has no points.", nameof(line));
            if (distance <= 0)
                return line[0];
            for (int i = 0; i < line.Count - 1; i++)
            {
                double segment = (line[i + 1] - line[i]).Length;
                if (distance <= segment)
                    return segment == 0 ? line[i] : Interpolate(line[i], line[i + 1], distance / segment);
                distance -= segment;
            }
            return line[line.Count - 1];
        }

        /// <summary>
        /// The point the given distance along the line from its start, the first and last
        /// segments running on past the line's ends: a negative distance lies before the start,
        /// one past the length beyond the end.
        /// </summary>
        public static Point PointAtDistanceAlongInfiniteLine(IEnumerable<Point> line, double distance)
        {
            var points = line as IList<Point> ?? new List<Point>(line);
            if (points.Count == 0)
                throw new ArgumentException("The line has no points.", nameof(line));
            if (points.Count == 1)
                return points[0];
            if (distance < 0)
                return extend(points[0], points[1], distance);
            double total = Length(points);
            if (distance > total)
                return extend(points[points.Count - 1], points[points.Count - 2], total - distance);
            return PointAtDistanceAlongLine(points, distance);
        }

        /// <summary>
        /// The point the distance from a towards b (away from b when negative).
        /// </summary>
        private static Point extend(Point a, Point b, double distance)
        {
            var d = b - a;
            if (d.Length == 0)
                return a;
            d.Normalize();
            return a + distance * d;
        }

        public static double LengthOfPolyline(this IEnumerable<Point> polyline)
        {
            return Length(polyline as IList<Point> ?? new List<Point>(polyline));
        }

        /// <summary>
        /// Plan length of a line of 3-D points (X and Y only).
        /// </summary>
        public static double LengthOfPolyline(this IEnumerable<Point3D> polyline)
        {
            var points = new List<Point>();
            foreach (var p in polyline)
                points.Add(new Point(p.X, p.Y));
            return Length(points);
        }

        /// <summary>
        /// Squared distance of p from the segment a-b.
        /// </summary>
        public static double DistanceOfPointToLineSquared(Point a, Point b, Point p)
        {
            return (p - nearestPointOnSegment(a, b, p, true)).LengthSquared;
        }

        /// <summary>
        /// As the four-point form; includeEndPoints false leaves out a meeting at an end of either
        /// segment.
        /// </summary>
        public static Point? FindIntersectionOfLineSegmentWithLineSegment(Point a1, Point a2, Point b1, Point b2, bool includeEndPoints)
        {
            var point = FindIntersectionOfLineSegmentWithLineSegment(a1, a2, b1, b2);
            if (point == null || includeEndPoints)
                return point;
            var p = point.Value;
            return p == a1 || p == a2 || p == b1 || p == b2 ? null : point;
        }

        /// <summary>
        /// Whether the segment from start to end crosses or touches the path; where gets the
        /// fraction along start-end of the first such point. A path segment that ends at start
        /// (the path's last point) meets the segment only there, which is not a crossing, unless
        /// the segment goes back along it.
        /// </summary>
        public static bool LineSegmentIntersectsPath(this Point start, Point end, IReadOnlyList<Point> path, ref double where)
        {
            if (path == null)
                return false;
            double best = double.PositiveInfinity;
            for (int i = 0; i < path.Count - 1; i++)
            {
                if (path[i + 1] == start && !(Vector.CrossProduct(end - start, path[i] - start) == 0
                    && Vector.Multiply(end - start, path[i] - start) > 0))
                    continue;
                if (segmentIntersection(start, end, path[i], path[i + 1], out double t) && t < best)
                    best = t;
            }
            if (double.IsPositiveInfinity(best))
                return false;
            where = best;
            return true;
        }

        /// <summary>
        /// As above, in X and Y, for a path of 3-D points.
        /// </summary>
        public static bool LineSegmentIntersectsPath(this XYZPoint start, XYZPoint end, IReadOnlyList<XYZPoint> path, ref double where)
        {
            if (start == null || end == null || path == null)
                return false;
            var points = new List<Point>(path.Count);
            foreach (var p in path)
                points.Add(new Point(p.X, p.Y));
            return LineSegmentIntersectsPath(new Point(start.X, start.Y), new Point(end.X, end.Y), points, ref where);
        }

        /// <summary>
        /// The first point going along the line where the elevation (read through elevationAt,
        /// null for none) reaches the given one, found between samples at most 0.5 apart by linear
        /// interpolation; foundIndex gets the index of the line segment it lies on. Null when the
        /// line never reaches it.
        /// </summary>
        public static Point? PolylineToPointFromElevation(this IList<Point> line, double elevation, Func<Point, double?> elevationAt, out int? foundIndex)
        {
            const double sampleSpacing = 0.5;
            foundIndex = null;
            if (line == null || line.Count == 0)
                return null;
            Point? previous = null;
            double previousZ = 0;
            for (int i = 0; i < line.Count; i++)
            {
                int steps = i == 0 ? 0 : Math.Max(1, (int)Math.Ceiling((line[i] - line[i - 1]).Length / sampleSpacing));
                for (int s = i == 0 ? 0 : 1; s <= steps; s++)
                {
                    var sample = i == 0 ? line[0] : Interpolate(line[i - 1], line[i], (double)s / steps);
                    double? z = elevationAt(sample);
                    if (z == null || double.IsNaN(z.Value))
                    {
                        previous = null;
                        continue;
                    }
                    if (z.Value == elevation)
                    {
                        foundIndex = Math.Max(0, i - 1);
                        return sample;
                    }
                    if (previous is Point from && (previousZ - elevation) * (z.Value - elevation) < 0)
                    {
                        foundIndex = i - 1;
                        return Interpolate(from, sample, (elevation - previousZ) / (z.Value - previousZ));
                    }
                    previous = sample;
                    previousZ = z.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// The index of the segment the distance along the line falls on; line.Count - 1 past the
        /// line's end.
        /// </summary>
        public static int GetLineSegmentIndexFromDistance(this List<Point> line, double distance)
        {
            if (line == null || line.Count == 0)
                return 0;
            double along = 0;
            for (int i = 0; i < line.Count - 1; i++)
            {
                along += (line[i + 1] - line[i]).Length;
                if (distance <= along)
                    return i;
            }
            return line.Count - 1;
        }

        /// <summary>
        /// The distance along the line from its start to its vertex at index.
        /// </summary>
        public static double DistanceToLineSegment(this List<Point> line, int index)
        {
            double along = 0;
            for (int i = 0; i < index && i < line.Count - 1; i++)
                along += (line[i + 1] - line[i]).Length;
            return along;
        }

        /// <summary>
        /// The distance along the line to the foot of the point on its nearest segment. Throws
        /// InvalidOperationException for a line of fewer than two points.
        /// </summary>
        public static double DistanceOfPointAlongLine(this List<Point> line, Point point)
        {
            if (line == null || line.Count < 2)
                throw new InvalidOperationException("A line of at least two points is needed.");
            GetNearestSegmentOfLine(line, point, out int index);
            var foot = nearestPointOnSegment(line[index], line[index + 1], point);
            return DistanceToLineSegment(line, index) + (foot - line[index]).Length;
        }

        /// <summary>
        /// Markers where the line's elevation crosses a whole multiple of height (e.g. every 0.1 m
        /// of rise or fall), in order along the line, each with the elevation of its level. The
        /// elevation is sampled along the line (at most 0.5 apart, and at each vertex) through
        /// elevationAt, and a crossing is placed between two samples by linear interpolation. A
        /// sample with no elevation (null) breaks the line: no crossing is looked for across it.
        /// None for a height not above 0.
        /// </summary>
        public static List<XYZPoint> PolylineToMarkersVertical(List<Point> line, double height, Func<Point, double?> elevationAt)
        {
            const double sampleSpacing = 0.5;
            var markers = new List<XYZPoint>();
            if (line == null || line.Count == 0 || !(height > 0))
                return markers;

            var samples = new List<Point> { line[0] };
            for (int i = 0; i < line.Count - 1; i++)
            {
                double segment = (line[i + 1] - line[i]).Length;
                int steps = Math.Max(1, (int)Math.Ceiling(segment / sampleSpacing));
                for (int s = 1; s <= steps; s++)
                    samples.Add(Interpolate(line[i], line[i + 1], (double)s / steps));
            }

            Point? previous = null;
            double previousZ = 0;
            foreach (var sample in samples)
            {
                double? z = elevationAt(sample);
                if (z == null || double.IsNaN(z.Value))
                {
                    previous = null;
                    continue;
                }
                if (previous is Point from && z.Value != previousZ)
                {
                    // Levels strictly past the previous sample's and up to this sample's, in the
                    // order they are met.
                    long fromLevel = (long)Math.Floor(previousZ / height);
                    long toLevel = (long)Math.Floor(z.Value / height);
                    if (toLevel > fromLevel)
                    {
                        for (long level = fromLevel + 1; level <= toLevel; level++)
                            markers.Add(crossing(from, previousZ, sample, z.Value, level * height));
                    }
                    else if (toLevel < fromLevel)
                    {
                        for (long level = fromLevel; level > toLevel; level--)
                            markers.Add(crossing(from, previousZ, sample, z.Value, level * height));
                    }
                }
                previous = sample;
                previousZ = z.Value;
            }
            return markers;
        }

        private static XYZPoint crossing(Point a, double za, Point b, double zb, double level)
        {
            var p = Interpolate(a, b, (level - za) / (zb - za));
            return new XYZPoint(p.X, p.Y, level);
        }
    }
}
