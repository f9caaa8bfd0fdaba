using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Xml.Serialization;

namespace VectorStructures.Boundaries
{
    /// <summary>
    /// A named boundary made of one or more regions, each a SingleBoundary.
    /// </summary>
    public class MultiBoundary
    {
        public MultiBoundary()
        {
        }

        public MultiBoundary(SingleBoundary boundary)
        {
            Boundaries.Add(boundary);
        }

        public MultiBoundary(List<Point> outerRing)
            : this(new SingleBoundary(outerRing))
        {
        }

        public string BoundaryName { get; set; }

        public List<SingleBoundary> Boundaries { get; set; } = new List<SingleBoundary>();

        public int UtmZone { get; set; }

        /// <summary>
        /// "N" or "S"
        /// </summary>
        public string UtmNs { get; set; }

        /// <summary>
        /// Caller's own data; not saved.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public object Tag { get; set; }

        /// <summary>
        /// True when at least one region has an outer ring of three or more points.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public bool ContainsValidBoundaries => Boundaries != null && Boundaries.Any(b => b?.Boundary != null && b.Boundary.Count >= 3);

        /// <summary>
        /// Convex hull of the outer rings' points, clockwise and unclosed.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public List<Point> ConvexHull
        {
            get
            {
                var points = (Boundaries ?? new List<SingleBoundary>())
                    .Where(b => b?.Boundary != null)
                    .SelectMany(b => b.Boundary)
                    .Distinct()
                    .OrderBy(p => p.X).ThenBy(p => p.Y)
                    .ToList();
                if (points.Count < 3)
                    return points;

                // Monotone chain: each half keeps only right turns, which walks clockwise with Y up.
                var hull = new List<Point>(points.Count + 1);
                for (int pass = 0; pass < 2; pass++)
                {
                    int start = hull.Count;
                    foreach (var p in points)
                    {
                        while (hull.Count >= start + 2 && cross(hull[hull.Count - 2], hull[hull.Count - 1], p) >= 0)
                            hull.RemoveAt(hull.Count - 1);
                        hull.Add(p);
                    }
                    // The last point of each half starts the other half.
                    hull.RemoveAt(hull.Count - 1);
                    points.Reverse();
                }
                return hull;
            }
        }

        private static double cross(Point o, Point a, Point b)
        {
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }
    }
}
