using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using VectorStructures.Boundaries;

namespace VectorStructures.Helpers
{
    /// <summary>
    /// Operations on one region (outer ring plus holes). Methods that drop points return null when
    /// the outer ring is left with fewer than three points; holes left that small are dropped.
    /// </summary>
    public class SingleBoundaryHelpers
    {
        private const int minRingNodes = 3;

        /// <summary>
        /// A null boundary is returned unchanged.
        /// </summary>
        public static SingleBoundary SetUtm(SingleBoundary singleBoundary, int utmZone, string utmNs)
        {
            if (singleBoundary != null)
            {
                singleBoundary.UtmZone = utmZone;
                singleBoundary.UtmNs = utmNs;
            }
            return singleBoundary;
        }

        /// <summary>
        /// Deep copy: the rings are new lists. Null rings stay null.
        /// </summary>
        public static SingleBoundary CloneSingleBoundary(SingleBoundary singleBoundary)
        {
            if (singleBoundary == null)
                return null;

            return new SingleBoundary()
            {
                BoundaryName = singleBoundary.BoundaryName,
                UtmZone = singleBoundary.UtmZone,
                UtmNs = singleBoundary.UtmNs,
                Tag = singleBoundary.Tag,
                Boundary = singleBoundary.Boundary == null ? null : new List<Point>(singleBoundary.Boundary),
                InnerRings = singleBoundary.InnerRings?.Select(r => r == null ? null : new List<Point>(r)).ToList()
            };
        }

        /// <summary>
        /// Drops each point equal to the one before it.
        /// </summary>
        public static SingleBoundary RemoveConsecutiveDuplicatesFromSingleBoundary(SingleBoundary singleBoundary)
        {
            return filterRings(singleBoundary, ring =>
            {
                var outRing = new List<Point>(ring.Count);
                foreach (Point p in ring)
                {
                    if (outRing.Count == 0 || outRing[outRing.Count - 1] != p)
                        outRing.Add(p);
                }
                return outRing;
            });
        }

        /// <summary>
        /// Drops each point closer than distance to the last point kept.
        /// </summary>
        public static SingleBoundary DistanceThresholdSingleBoundary(SingleBoundary singleBoundary, double distance)
        {
            return filterRings(singleBoundary, ring =>
            {
                var outRing = new List<Point>(ring.Count);
                foreach (Point p in ring)
                {
                    if (outRing.Count == 0 || (p - outRing[outRing.Count - 1]).Length >= distance)
                        outRing.Add(p);
                }
                return outRing;
            });
        }

        /// <summary>
        /// Returns a copy with every coordinate multiplied by scaleFactor. Only the name is carried
        /// over.
        /// </summary>
        public static SingleBoundary ScaleBoundaryValues(SingleBoundary singleBoundary, double scaleFactor)
        {
            List<Point> scale(List<Point> ring) => ring?.Select(p => new Point(p.X * scaleFactor, p.Y * scaleFactor)).ToList();

            return new SingleBoundary()
            {
                BoundaryName = singleBoundary.BoundaryName,
                Boundary = scale(singleBoundary.Boundary),
                InnerRings = singleBoundary.InnerRings?.Select(scale).ToList()
            };
        }

        /// <summary>
        /// The name and the rings (outer ring first, then the holes) with each point turned into
        /// longitude (X) and latitude (Y) from the boundary's UTM zone. Rings of a boundary without
        /// a UTM zone are taken to be in lat/lon already and are copied.
        /// </summary>
        public static Tuple<string, List<List<Point>>> CreateListOfLatLonRingsFromSingleBoundary(SingleBoundary singleBoundary)
        {
            bool hasZone = singleBoundary.UtmZone >= 1 && singleBoundary.UtmZone <= 60;
            string zoneNs = $"{singleBoundary.UtmZone}{singleBoundary.UtmNs}";

            var rings = new List<List<Point>>();
            foreach (var ring in SingleBoundaryToRingList(singleBoundary))
            {
                var latLonRing = new List<Point>(ring.Count);
                foreach (Point p in ring)
                {
                    if (hasZone)
                    {
                        double lat = 0, lon = 0;
                        CoordsConvert.IUTM2LatLon(p.Y, p.X, zoneNs, ref lat, ref lon);
                        latLonRing.Add(new Point(lon, lat));
                    }
                    else
                    {
                        latLonRing.Add(p);
                    }
                }
                rings.Add(latLonRing);
            }
            return Tuple.Create(singleBoundary.BoundaryName, rings);
        }

        /// <summary>
        /// The ring reaching farthest from the centre of all points becomes the outer ring; the
        /// others become its holes, in their order. Null rings are skipped.
        /// </summary>
        public static SingleBoundary RingListToSingleBoundary(List<List<Point>> ringList, string boundaryName)
        {
            var rings = ringList?.Where(r => r != null).ToList() ?? new List<List<Point>>();
            var outValue = new SingleBoundary()
            {
                BoundaryName = boundaryName,
                Boundary = new List<Point>()
            };

            var allPoints = rings.SelectMany(r => r).ToList();
            if (allPoints.Count == 0)
            {
                if (rings.Count > 0)
                    outValue.Boundary = rings[0];
                return outValue;
            }

            var centre = new Point((allPoints.Min(p => p.X) + allPoints.Max(p => p.X)) / 2, (allPoints.Min(p => p.Y) + allPoints.Max(p => p.Y)) / 2);
            int outerIndex = 0;
            double farthest = -1;
            for (int r = 0; r < rings.Count; r++)
            {
                double reach = rings[r].Count == 0 ? -1 : rings[r].Max(p => (p - centre).LengthSquared);
                if (reach > farthest)
                {
                    farthest = reach;
                    outerIndex = r;
                }
            }

            outValue.Boundary = rings[outerIndex];
            if (rings.Count > 1)
            {
                outValue.InnerRings = rings.Where((r, i) => i != outerIndex).ToList();
            }
            return outValue;
        }

        /// <summary>
        /// The outer ring followed by the holes. Null rings are left out.
        /// </summary>
        public static List<List<Point>> SingleBoundaryToRingList(SingleBoundary singleBoundary)
        {
            var outValue = new List<List<Point>>();
            if (singleBoundary.Boundary != null)
                outValue.Add(singleBoundary.Boundary);
            if (singleBoundary.InnerRings != null)
                outValue.AddRange(singleBoundary.InnerRings.Where(r => r != null));
            return outValue;
        }

        private static SingleBoundary filterRings(SingleBoundary singleBoundary, Func<List<Point>, List<Point>> filter)
        {
            if (singleBoundary?.Boundary == null)
                return null;

            var outer = filter(singleBoundary.Boundary);
            if (outer.Count < minRingNodes)
                return null;

            var outValue = CloneSingleBoundary(singleBoundary);
            outValue.Boundary = outer;
            if (singleBoundary.InnerRings != null)
            {
                outValue.InnerRings = singleBoundary.InnerRings
                    .Where(r => r != null)
                    .Select(filter)
                    .Where(r => r.Count >= minRingNodes)
                    .ToList();
            }
            return outValue;
        }
    }
}
