using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Windows;

namespace Shapes2DHelper
{
    /// <summary>
    /// Parallel offsets of open polylines.
    /// </summary>
    public static class PolylineHelpers
    {
        /// <summary>
        /// Returns count polylines parallel to polyline, the k-th at k * distance on the given side
        /// (left or right when walking from the first point to the last; Both gives the left ones
        /// followed by the right ones). Index 0 is the nearest offset. Points closer than tolerance
        /// are merged; corners are mitred, and loops that form on the inner side of a bend are cut
        /// off.
        /// </summary>
        public static List<List<Point>> GetOffsettPolylines(this List<Point> polyline, double distance, Handedness side, uint count, double tolerance = 0.001)
        {
            var result = new List<List<Point>>();
            if (polyline == null)
                return result;

            var clean = removeClosePoints(polyline, tolerance);
            if (clean.Count < 2)
                return result;

            if (side == Handedness.Left || side == Handedness.Both)
            {
                for (uint k = 1; k <= count; k++)
                    result.Add(offsetPolyline(clean, k * distance, tolerance));
            }
            if (side == Handedness.Right || side == Handedness.Both)
            {
                for (uint k = 1; k <= count; k++)
                    result.Add(offsetPolyline(clean, -(k * distance), tolerance));
            }
            return result;
        }

        private static List<Point> removeClosePoints(List<Point> points, double tolerance)
        {
            var outPoints = new List<Point>(points.Count);
            foreach (var p in points)
            {
                if (outPoints.Count == 0 || (p - outPoints[outPoints.Count - 1]).Length > tolerance)
                    outPoints.Add(p);
            }
            return outPoints;
        }

        /// <summary>
        /// Offsets to the left for a positive distance, to the right for a negative one.
        /// </summary>
        private static List<Point> offsetPolyline(List<Point> line, double distance, double tolerance)
        {
            int segments = line.Count - 1;
            var normals = new Vector[segments];
            var directions = new Vector[segments];
            for (int i = 0; i < segments; i++)
            {
                Vector d = line[i + 1] - line[i];
                d.Normalize();
                directions[i] = d;
                normals[i] = new Vector(-d.Y, d.X);
            }

            var raw = new List<Point>(line.Count + 4) { line[0] + distance * normals[0] };
            // A mitre longer than this becomes a bevel of two points.
            double miterLimit = 4 * Math.Abs(distance);
            for (int i = 1; i < segments; i++)
            {
                Point a = line[i] + distance * normals[i - 1];
                Point b = line[i] + distance * normals[i];
                double cross = Vector.CrossProduct(directions[i - 1], directions[i]);
                if (Math.Abs(cross) < 1e-9)
                {
                    raw.Add(b);
                    continue;
                }
                // Intersection of the two offset lines.
                double t = Vector.CrossProduct(b - a, directions[i]) / cross;
                Point miter = a + t * directions[i - 1];
                if ((miter - line[i]).Length > miterLimit)
                {
                    raw.Add(a);
                    raw.Add(b);
                }
                else
                {
                    raw.Add(miter);
                }
            }
            raw.Add(line[segments] + distance * normals[segments - 1]);

            return removeClosePoints(removeLoops(raw), tolerance);
        }

        /// <summary>
        /// Where a later segment crosses an earlier, non-adjacent one, the points between are
        /// replaced by the crossing point.
        /// </summary>
        private static List<Point> removeLoops(List<Point> points)
        {
            var work = new List<Point>(points);
            for (int i = 0; i < work.Count - 1; i++)
            {
                for (int j = work.Count - 2; j > i + 1; j--)
                {
                    if (segmentCrossing(work[i], work[i + 1], work[j], work[j + 1], out Point crossing))
                    {
                        work.RemoveRange(i + 1, j - i);
                        work.Insert(i + 1, crossing);
                        break;
                    }
                }
            }
            return work;
        }

        private static bool segmentCrossing(Point p1, Point p2, Point q1, Point q2, out Point crossing)
        {
            crossing = default;
            Vector r = p2 - p1;
            Vector s = q2 - q1;
            double denom = Vector.CrossProduct(r, s);
            if (denom == 0)
                return false;

            double t = Vector.CrossProduct(q1 - p1, s) / denom;
            double u = Vector.CrossProduct(q1 - p1, r) / denom;
            if (t < 0 || t > 1 || u < 0 || u > 1)
                return false;

            crossing = p1 + t * r;
            return true;
        }
    }
}
