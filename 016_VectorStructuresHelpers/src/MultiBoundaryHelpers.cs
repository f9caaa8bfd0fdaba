using CommonLib.HelperCode;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using VectorStructures.Boundaries;

namespace VectorStructures.Helpers
{
    public class MultiBoundaryHelpers
    {
        #region Support for generic methods

        /// <summary>
        /// This calls MultiBoundary.SetUtm() on each element of multiBoundaryPolygons
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <param name="utmZone"></param>
        /// <param name="utmNs"></param>
        /// <returns></returns>
        public static List<MultiBoundary> SetUtm(List<MultiBoundary> multiBoundaries, int utmZone, string utmNs)
        {
            for (int b = 0; b < multiBoundaries.Count; b++)
            {
                // The list is updated in place and the same list instance is returned.
                multiBoundaries[b] = SetUtm(multiBoundaries[b], utmZone, utmNs);
            }
            return multiBoundaries;
        }

        /// <summary>
        /// A null multiboundary is returned unchanged.
        /// </summary>
        public static MultiBoundary SetUtm(MultiBoundary multiBoundary, int utmZone, string utmNs)
        {
            if (multiBoundary != null)
            {
                //Set the utm zone
                multiBoundary.UtmZone = utmZone;
                // The zone is set on the multiboundary before each single boundary is updated, so
                // both levels carry the same zone.
                multiBoundary.UtmNs = utmNs;
                if(multiBoundary.Boundaries != null && multiBoundary.Boundaries.Count > 0)
                {
                    for (int b = 0; b < multiBoundary.Boundaries.Count; b++)
                    {
                        multiBoundary.Boundaries[b] = SingleBoundaryHelpers.SetUtm(multiBoundary.Boundaries[b],utmZone,utmNs);
                    }
                }
            }
            return multiBoundary;
        }

        public static List<MultiBoundary> CreateMultiBoundariesFromPointLists(List<List<Point>> boundaries)
        {
            List<MultiBoundary> outBoundaries = new List<MultiBoundary>();

            //Create list of lists that have had their duplicate end point removed
            foreach(List<Point> boundariesRing in boundaries)
            {
                // This removes the closing point from the caller's own lists in place. The same
                // list objects are then sorted and stored as outer or inner rings, not copies.
                PolygonUtils.UnclosePolygon(boundariesRing);
            }

            //Use a list to store identical pointers of the rings that are inner rings, so we don't duplicate them when calculating boundaries
            List<List<Point>> innerRings = new List<List<Point>>();

            //Sort the boundaries by area, largest to smallest. This will minimize the number of times we need to iterate, as nested boundaries can be added to outer boundaries as inner rings
            List<List<Point>> sortedBoundst = boundaries.OrderByDescending(l => PolygonUtils.PolygonArea(l)).ToList();

            //Check all boundaries for other interior boundaries, and see if we can model them as a single boundarie
            for (int b = 0; b < sortedBoundst.Count; b++)
            {
                //If the current boundary is an inner ring of another outer ring, skip it, because we've already added it as an inner ring
                if (innerRings.Contains(sortedBoundst[b]))
                    continue;


                SingleBoundary newSingleBoundary = new SingleBoundary()
                {
                    BoundaryName = "Un-named region",
                    Boundary = sortedBoundst[b]
                };

                MultiBoundary newMultiBoundary = new MultiBoundary(newSingleBoundary)
                {
                    BoundaryName = "Un-named boundary"
                };

                //If the current boundary isn't the smallest boundary, then check outer boundaries to see if they are contained within this one
                if (b < sortedBoundst.Count - 1)
                {
                    //iterate though every boundary that is smaller than the current boundary
                    for (int s = b + 1; s < sortedBoundst.Count; s++)
                    {
                        //if the boundary at s is contained withing b, add it as an inner ring
                        if (RingHelpers.BoundaryContainsAnyPoint(sortedBoundst[b], sortedBoundst[s]))
                        {
                            //keep track of all rings that are in innerRings, so we don't process them later (they are redundant)
                            innerRings.Add(sortedBoundst[s]);
                            //add the reference to this boundary to the inner rings of the current boundary
                            if (newMultiBoundary.Boundaries[0].InnerRings == null)
                                newMultiBoundary.Boundaries[0].InnerRings = new List<List<Point>>();
                            newMultiBoundary.Boundaries[0].InnerRings.Add(sortedBoundst[s]);
                        }
                    }
                }

                //add the current boundary to outBoundaries
                outBoundaries.Add(newMultiBoundary);
            }
            return outBoundaries;
        }

        /// <summary>
        /// Returns the area of the multibouandries. Inner boundaries reduce the area of outer boundaries
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <returns></returns>
        public static double AreaOfMultiBoundaries(List<MultiBoundary> multiBoundaries)
        {
            double area = 0.0;

            foreach(MultiBoundary boundary in multiBoundaries)
            {
                area += AreaOfMultiBoundary(boundary);
            }

            return area;
        }

        /// <summary>
        /// Returns the area of the multiboundary. Inner boundaries reduce the area of outer boundaries
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <returns></returns>
        public static double AreaOfMultiBoundary(MultiBoundary multiBoundary)
        {
            double area = 0;

            if (multiBoundary != null && multiBoundary.Boundaries != null)
            {
                foreach (SingleBoundary singleBoundary in multiBoundary.Boundaries)
                {
                    // The closing duplicate point is removed first so the area is computed on the
                    // open ring. This changes the stored ring in place.
                    PolygonUtils.UnclosePolygon(singleBoundary.Boundary);
                    area += PolygonUtils.PolygonArea(singleBoundary.Boundary);

                    //If the single boundary has inner rings, subtract the inner rings from the area.
                    if (singleBoundary.InnerRings != null && singleBoundary.InnerRings.Count > 0)
                    {
                        foreach (List<Point> innerRing in singleBoundary.InnerRings)
                        {
                            PolygonUtils.UnclosePolygon(innerRing);
                            // Each hole's area is subtracted from its outer ring. For an outer
                            // area of 100 with holes of 10 and 5, the result is 85.
                            area -= PolygonUtils.PolygonArea(innerRing);
                        }
                    }
                }
            }
            return area;
        }

        /// <summary>
        /// Returns the number of points in a list of MultiBoundaries
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <returns></returns>
        public static int NodeCountOfMultiBoundaries(List<MultiBoundary> multiBoundaries)
        {
            int count = 0;

            foreach (MultiBoundary boundary in multiBoundaries)
            {
                count += NodeCountOfMultiBoundary(boundary);
            }

            return count;
        }

        /// <summary>
        /// Returns the number of points in the MultiBoundary
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <returns></returns>
        public static int NodeCountOfMultiBoundary(MultiBoundary multiBoundary)
        {
            int count = 0;

            if (multiBoundary != null && multiBoundary.Boundaries != null)
            {
                foreach (SingleBoundary singleBoundary in multiBoundary.Boundaries)
                {
                    // The count includes a closing duplicate point if the ring still has one,
                    // because nothing is unclosed here.
                    count += singleBoundary.Boundary.Count;
                    //If the single boundary has inner rings, add the number of points in the inner rings to the count
                    if (singleBoundary.InnerRings != null && singleBoundary.InnerRings.Count > 0)
                    {
                        foreach (List<Point> innerRing in singleBoundary.InnerRings)
                        {
                            count += innerRing.Count;
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Returns a deep clone of multiBoundaries
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <returns></returns>
        public static List<MultiBoundary> CloneMultiBoundaries(List<MultiBoundary> multiBoundaries)
        {
            List<MultiBoundary> outValue = new List<MultiBoundary>(multiBoundaries.Count);

            foreach (MultiBoundary multiBoundary in multiBoundaries)
            {
                // Null or empty multiboundaries are dropped, so the clone can have fewer entries
                // than the input and indexes may not line up.
                if(multiBoundary != null && multiBoundary.Boundaries != null && multiBoundary.Boundaries.Count > 0)
                    outValue.Add(CloneMultiBoundary(multiBoundary));
            }
            return outValue;
        }

        public static MultiBoundary CloneMultiBoundary(MultiBoundary multiBoundary)
        {
            MultiBoundary outBoundary = new MultiBoundary()
            {
                BoundaryName = multiBoundary.BoundaryName,
                UtmZone = multiBoundary.UtmZone,
                UtmNs = multiBoundary.UtmNs,
                Tag = multiBoundary.Tag
            };
            // When the source has no single boundaries, the clone keeps the Boundaries value set
            // by the MultiBoundary constructor.
            if (multiBoundary.Boundaries?.Any() ?? false)
            {
                outBoundary.Boundaries = new List<SingleBoundary>(multiBoundary.Boundaries.Count);
                for (int b = 0; b < multiBoundary.Boundaries.Count; b++)
                {

                    SingleBoundary singleBoundary = SingleBoundaryHelpers.CloneSingleBoundary(multiBoundary.Boundaries[b]);
                    // Single boundaries whose cloned outer ring is null or empty are dropped from
                    // the clone.
                    if (singleBoundary != null && singleBoundary.Boundary != null && singleBoundary.Boundary.Count > 0)
                    {
                        outBoundary.Boundaries.Add(singleBoundary);
                    }
                }
            }

            return outBoundary;
        }

        public static List<MultiBoundary> SimplifyMultiBoundaries(List<MultiBoundary> multiBoundaries, double tolerance)
        {
            // When tolerance is zero or less, the input list itself is returned with no clone and
            // no pruning.
            if (tolerance > 0)
            {
                List<MultiBoundary> outBoundaries = CloneMultiBoundaries(multiBoundaries);
                for (int b = 0; b < outBoundaries.Count; b++)
                {
                    outBoundaries[b] = SimplifyMultiBoundary(outBoundaries[b],tolerance);
                }
                //Clean up boundaries that are too simlpified
                outBoundaries = PruneMultiBoundaries(outBoundaries, 3);
                return outBoundaries;
            }
            else
                return multiBoundaries;
        }

        /// <summary>
        /// Reduce nodes in a boundary with the Douglas Peucker algorithm up to tolerance. Please note that this does not clone the boundary
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public static MultiBoundary SimplifyMultiBoundary(MultiBoundary multiBoundary, double tolerance)
        {
            if (multiBoundary != null && multiBoundary.Boundaries != null)
            {
                for (int b = 0; b < multiBoundary.Boundaries.Count; b++)
                {
                    // The rings are replaced on the object that was passed in. The list version
                    // clones first, so its input is not affected.
                    multiBoundary.Boundaries[b].Boundary = LineSimplifier.DouglasPeuckerRingReduction(multiBoundary.Boundaries[b].Boundary, tolerance);
                    if (multiBoundary.Boundaries[b].InnerRings != null && multiBoundary.Boundaries[b].InnerRings.Count > 0)
                    {
                        for (int i = 0; i < multiBoundary.Boundaries[b].InnerRings.Count; i++)
                        {
                            multiBoundary.Boundaries[b].InnerRings[i] = LineSimplifier.DouglasPeuckerRingReduction(multiBoundary.Boundaries[b].InnerRings[i], tolerance);
                        }
                    }
                }
            }
            return multiBoundary;
        }

        public static List<MultiBoundary> DecolinearizeMultiBoundaries(List<MultiBoundary> multiBoundaries)
        {
            List<MultiBoundary> outBoundaries = CloneMultiBoundaries(multiBoundaries);
            for (int b = 0; b < outBoundaries.Count; b++)
            {
                outBoundaries[b] = DecolinearizeMultiBoundary(outBoundaries[b]);
            }
            //Clean up boundaries that are too simlpified
            outBoundaries = PruneMultiBoundaries(outBoundaries, 3);
            return outBoundaries;
        }

        public static MultiBoundary DecolinearizeMultiBoundary(MultiBoundary multiBoundary)
        {
            if (multiBoundary != null && multiBoundary.Boundaries != null)
            {
                for (int b = 0; b < multiBoundary.Boundaries.Count; b++)
                {
                    // Collinear points are removed from the passed-in object without cloning. The
                    // list version clones first and then prunes rings below three points.
                    multiBoundary.Boundaries[b].Boundary = LineSimplifier.RemoveColinearPointsFromRing(multiBoundary.Boundaries[b].Boundary);
                    if (multiBoundary.Boundaries[b].InnerRings != null && multiBoundary.Boundaries[b].InnerRings.Count > 0)
                    {
                        for (int i = 0; i < multiBoundary.Boundaries[b].InnerRings.Count; i++)
                        {
                            multiBoundary.Boundaries[b].InnerRings[i] = LineSimplifier.RemoveColinearPointsFromRing(multiBoundary.Boundaries[b].InnerRings[i]);
                        }
                    }
                }
            }
            return multiBoundary;
        }

        public static List<MultiBoundary> SmoothMultiBoundaries(List<MultiBoundary> multiBoundaries, double centerWeight)
        {
            // When centerWeight is 1 or more, the caller gets the same list instance back, not a
            // clone. Only the smoothing path returns a new list.
            if (centerWeight < 1)
            {
                List<MultiBoundary> outBoundaries = CloneMultiBoundaries(multiBoundaries);
                for (int b = 0; b < outBoundaries.Count; b++)
                {
                    outBoundaries[b] = SmoothMultiBoundary(outBoundaries[b], centerWeight);
                }
                return outBoundaries;
            }
            else
                return multiBoundaries;
        }

        /// <summary>
        /// Smooth boundaries. Please note that this does not clone the boundary
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <param name="centerWeight"></param>
        /// <returns></returns>
        public static MultiBoundary SmoothMultiBoundary(MultiBoundary multiBoundary, double centerWeight)
        {
            //Ignore this if centerWeight == 1, since this means we won't change anything
            if (centerWeight < 1 && multiBoundary != null && multiBoundary.Boundaries != null)
            {
                for (int b = 0; b < multiBoundary.Boundaries.Count; b++)
                {
                    multiBoundary.Boundaries[b].Boundary = smoothList(multiBoundary.Boundaries[b].Boundary, centerWeight);
                    if (multiBoundary.Boundaries[b].InnerRings != null && multiBoundary.Boundaries[b].InnerRings.Count > 0)
                    {
                        for (int i = 0; i < multiBoundary.Boundaries[b].InnerRings.Count; i++)
                        {
                            multiBoundary.Boundaries[b].InnerRings[i] = smoothList(multiBoundary.Boundaries[b].InnerRings[i], centerWeight);
                        }
                    }
                }
            }
            return multiBoundary;
        }

        private static List<Point> smoothList(List<Point> list, double centerWeight)
        {
            List<Point> returnList = new List<Point>(list.ToArray());
            //Adjacent weight is defined by the difference of 1 and the center weight, divided by 2 (because there are two adacent points to consider)
            double adjacentWeight = (1 - centerWeight) / 2;
            // The first and last points are copied unchanged because each has only one neighbour
            // in the list.
            for (int i = 1; i < list.Count - 1; i++)
            {
                // Each new point is read from the unmodified list, so a point that was just
                // smoothed never feeds into its neighbour. For centerWeight 0.5 the adjacent
                // weight is 0.25, and X values 0, 4, 10 give a middle X of 0*0.25 + 4*0.5 +
                // 10*0.25 = 4.5.
                returnList[i] = new Point(list[i - 1].X * adjacentWeight + list[i].X * centerWeight + list[(i + 1)].X * adjacentWeight,
                    list[i - 1].Y * adjacentWeight + list[i].Y * centerWeight + list[(i + 1)].Y * adjacentWeight);
            }
            return returnList;
        }

        public static List<MultiBoundary> PruneMultiBoundaries(List<MultiBoundary> multiBoundaries, int minNodes)
        {
            for (int end = 0; end < multiBoundaries.Count; end++)
            {
                // The list is updated in place and the same instance is returned.
                multiBoundaries[end] = PruneMultiBoundary(multiBoundaries[end], minNodes);
            }
            return multiBoundaries;
        }

        public static MultiBoundary PruneMultiBoundary(MultiBoundary multiBoundary, int minNodes)
        {
            //Rermove any rings that go below the minimum node threshold
            MultiBoundary outMultiBoundary = new MultiBoundary()
            {
                BoundaryName = multiBoundary.BoundaryName,
                UtmZone = multiBoundary.UtmZone,
                UtmNs = multiBoundary.UtmNs,
                Tag = multiBoundary.Tag
            };
            if (multiBoundary != null && multiBoundary.Boundaries != null)
            {
                foreach (SingleBoundary singleBundary in multiBoundary.Boundaries)
                {
                    if (singleBundary.Boundary != null)//outer boundary needs to be non-null to be a valid region
                    {
                        // The outer ring and each hole must each have at least minNodes points. A
                        // hole below the threshold is dropped without dropping its outer ring.
                        if (singleBundary.Boundary.Count >= minNodes)//outer boundary can't have fewer nodes than the threshold
                        {
                            // The kept rings are the same list objects as the input rings, not
                            // copies.
                            SingleBoundary outSingleBoundary = new SingleBoundary()
                            {
                                BoundaryName = singleBundary.BoundaryName,
                                Boundary = singleBundary.Boundary,
                                InnerRings = new List<List<Point>>()
                            };
                            if (singleBundary.InnerRings != null && singleBundary.InnerRings.Count > 0)
                            {
                                foreach (List<Point> innerRings in singleBundary.InnerRings)
                                {
                                    if (innerRings != null && innerRings.Count >= minNodes)//inner rings can't have fewer nodes than the threshold
                                    {
                                        outSingleBoundary.InnerRings.Add(innerRings);
                                    }
                                }
                            }
                            outMultiBoundary.Boundaries.Add(outSingleBoundary);
                        }
                    }
                }
            }
            return outMultiBoundary;
        }

        public static List<MultiBoundary> RemoveConsecutiveDuplicatesFromMultiBoundaries(List<MultiBoundary> multiBoundaries)
        {
            //Create a cloned version so we don't affect the original list
            List<MultiBoundary> outValue = CloneMultiBoundaries(multiBoundaries);
            //iterate through each list in outValue and trim duplicates
            for (int u = outValue.Count, o = 0; o < u; o++)
            {
                MultiBoundary test = RemoveConsecutiveDuplicatesFromMultiBoundary(outValue[o]);
                if (test != null)
                {
                    outValue[o] = test;
                }
                else
                {
                    // After removing an element, u and o are both decremented so the element that
                    // shifts into slot o is checked on the next pass.
                    outValue.RemoveAt(o);
                    u--;
                    o--;
                }
            }
            return outValue;
        }

        public static MultiBoundary RemoveConsecutiveDuplicatesFromMultiBoundary(MultiBoundary multiBoundary)
        {
            //Create a cloned version so we don't affect the original list
            MultiBoundary outValue = CloneMultiBoundary(multiBoundary);
            //If single boundary has not been set to null, trim the list.
            for (int u = outValue.Boundaries.Count, o = 0; o < u; o++)
            {
                SingleBoundary test = SingleBoundaryHelpers.RemoveConsecutiveDuplicatesFromSingleBoundary(outValue.Boundaries[o]);
                if (test != null)
                {
                    outValue.Boundaries[o] = test;
                }
                else
                {
                    // Same index adjustment as in the list version, so no single boundary is
                    // skipped after a removal.
                    outValue.Boundaries.RemoveAt(o);
                    u--;
                    o--;
                }
            }
            //If all of the rings have been removed, return null;
            if (outValue.Boundaries.Count == 0)
            {
                // Returning null tells the caller to drop this multiboundary entirely, as the list
                // versions do.
                return null;
            }
            return outValue;
        }

        public static List<MultiBoundary> DistanceThresholdMultiBoundaries(List<MultiBoundary> multiBoundaries, double distance)
        {
            List<MultiBoundary> outValue = CloneMultiBoundaries(multiBoundaries);
            //iterate through each list in outValue and trim any points that are closer than distance from the previous non-removed point
            for (int u = outValue.Count, o = 0; o < u; o++)
            {
                MultiBoundary test = DistanceThresholdMultiBoundary(outValue[o], distance);
                if (test != null)
                {
                    outValue[o] = test;
                }
                else
                {
                    outValue.RemoveAt(o);
                    u--;
                    o--;
                }
            }
            return outValue;
        }

        public static MultiBoundary DistanceThresholdMultiBoundary(MultiBoundary multiBoundary, double distance)
        {
            MultiBoundary outValue = CloneMultiBoundary(multiBoundary);
            for (int u = outValue.Boundaries.Count, o = 0; o < u; o++)
            {
                SingleBoundary test = SingleBoundaryHelpers.DistanceThresholdSingleBoundary(outValue.Boundaries[o], distance);
                if (test != null)
                {
                    outValue.Boundaries[o] = test;
                }
                else
                {
                    outValue.Boundaries.RemoveAt(o);
                    u--;
                    o--;
                }
            }
            if (outValue.Boundaries.Count == 0)
            {
                // A multiboundary whose rings all fell below the distance rule comes back as null,
                // and the list version then removes it.
                return null;
            }
            return outValue;
        }

        public static List<MultiBoundary> ScaleBoundaryValues(List<MultiBoundary> multiBoundaries, double scaleFactor)
        {
            // Each multiboundary is rebuilt with scaled single boundaries. Only BoundaryName is
            // carried over from the multiboundary.
            return multiBoundaries.Select(m => ScaleBoundaryValues(m, scaleFactor)).ToList();
        }

        public static MultiBoundary ScaleBoundaryValues(MultiBoundary multiBoundary, double scaleFactor)
        {
            // UtmZone, UtmNs and Tag are not copied to the scaled result.
            MultiBoundary outValue = new MultiBoundary
            {
                BoundaryName = multiBoundary.BoundaryName
            };
            //ADAPT saves boundaries with Lat/Lon values over a million in length. Convert to meters
            if (multiBoundary.Boundaries?.Any() ?? false)
            {
                foreach (SingleBoundary boundary in multiBoundary.Boundaries)
                {
                    outValue.Boundaries.Add(SingleBoundaryHelpers.ScaleBoundaryValues(boundary, scaleFactor));
                }
            }
            return outValue;
        }
        #endregion

        #region Calculation Helpers

        /// <summary>
        /// Returns a list of Ids to assign to the boundaries
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <returns></returns>
        public static List<int> GetListOfMultiBoundaryIds(List<MultiBoundary> multiBoundaries)
        {
            List<int> ids = new List<int>();
            int id = 0;
            foreach (MultiBoundary mBoundary in multiBoundaries)
            {
                // Count is never negative, so this only requires Boundaries to be non-null. Ids
                // run 0, 1, 2 across all single boundaries of all multiboundaries, in list order.
                if (mBoundary.Boundaries != null && mBoundary.Boundaries.Count >= 0)
                {
                    foreach (SingleBoundary sBoundary in mBoundary.Boundaries)
                    {
                        ids.Add(id);
                        id++;
                    }
                }
            }
            return ids;
        }

        /// <summary>
        /// Returns the area of the outer ring of each single boundary, keyed by its Id
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <returns></returns>
        public static Dictionary<int, double> GetListOfAreasById(List<MultiBoundary> multiBoundaries)
        {
            Dictionary<int, double> outValue = new Dictionary<int, double>();
            int id = 0;
            foreach(MultiBoundary mBoundary in multiBoundaries)
            {
                if (mBoundary != null && mBoundary.Boundaries != null)
                {
                    foreach (SingleBoundary sBoundary in mBoundary.Boundaries)
                    {
                        double area = 0;
                        // A ring with two points or fewer gets area 0 but still takes an id, so
                        // ids stay in step with the single boundary order.
                        if (sBoundary.Boundary != null && sBoundary.Boundary.Count > 2)
                        {
                            PolygonUtils.UnclosePolygon(sBoundary.Boundary);
                            area += PolygonUtils.PolygonArea(sBoundary.Boundary);
                        }
                        // Ids are assigned in the same flat order used by
                        // GetListOfMultiBoundaryIds and RemoveBoundaryFromMultiBoundaries.
                        outValue.Add(id, area);
                        id++;
                    }
                }
            }
            return outValue;
        }

        public static MultiBoundary GetSingleBoundaryParent(List<MultiBoundary> multiBoundaries, SingleBoundary singleBoundary)
        {
            foreach (MultiBoundary boundary in multiBoundaries)
            {
                if (boundary != null && boundary.Boundaries != null)
                {
                    foreach (SingleBoundary test in boundary.Boundaries)
                    {
                        // The first multiboundary holding a match is returned, and null is
                        // returned when none holds it.
                        if (singleBoundary == test)
                            return boundary;
                    }    
                }
            }
            return null;
        }

        public static List<MultiBoundary> RemoveBoundaryFromMultiBoundaries(List<MultiBoundary> multiBoundaries, int indexOfBoundaryToDelete)
        {
            // The caller's list is left untouched. An index past the last single boundary returns
            // the clone unchanged.
            List<MultiBoundary> outValue = CloneMultiBoundaries(multiBoundaries);
            int curIndex = 0;
            for (int multiCount = outValue.Count, multiIndex = 0; multiIndex < multiCount; multiIndex++)
            {
                if (outValue[multiIndex].Boundaries != null)
                {
                    int boundaryCount = outValue[multiIndex].Boundaries.Count;
                    if (boundaryCount > 0)
                    {
                        for (int boundaryIndex = 0; boundaryIndex < boundaryCount; boundaryIndex++)
                        {
                            // curIndex is a flat index counted over all single boundaries of all
                            // multiboundaries. Only the first match is removed before returning.
                            if (indexOfBoundaryToDelete == curIndex)
                            {
                                outValue[multiIndex].Boundaries.RemoveAt(boundaryIndex);
                                // A multiboundary left with no single boundaries is removed, so
                                // later multiboundaries shift down by one.
                                if (outValue[multiIndex].Boundaries.Count == 0)
                                {
                                    outValue.RemoveAt(multiIndex);
                                }
                                return outValue;
                            }
                            curIndex++;
                        }
                    }
                }
            }
            return outValue;
        }

        #endregion

        #region RC1 Helpers

        public static List<MultiBoundary> OrientMultiBoundariesCorrectly(List<MultiBoundary> multiBoundaries)
        {
            // Each element is cloned and oriented, so the input list and its rings are left
            // unchanged.
            List<MultiBoundary> outList = new List<MultiBoundary>(multiBoundaries.Count);
            foreach (MultiBoundary mBoundary in multiBoundaries)
            {
                outList.Add(OrientMultiBoundaryCorrectly(mBoundary));
            }
            return outList;
        }

        /// <summary>
        /// Sets the outer boundary to clockwise and inner rings to counerclockwise if they are not already set to that orientation
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <returns></returns>
        public static MultiBoundary OrientMultiBoundaryCorrectly(MultiBoundary multiBoundary)
        {
            MultiBoundary outValue = CloneMultiBoundary(multiBoundary);
            if (outValue.Boundaries != null)
            {
                foreach(SingleBoundary boundary in outValue.Boundaries)
                {
                    // Unclosing before the orientation test keeps a duplicate closing point out of
                    // the winding calculation and out of the reversed ring.
                    PolygonUtils.UnclosePolygon(boundary.Boundary);
                    // Outer rings are made clockwise and holes counter-clockwise. Only rings with
                    // the wrong orientation are reversed.
                    if (!PolygonUtils.IsClockwise(boundary.Boundary))
                    {
                        //Reverse() is much faster than ToList() on a Reversed IEnumerable, so we'll just use reverse list, with the caveat that it might not be a correct opening for the boundary
                        boundary.Boundary.Reverse();
                    }
                    if (boundary.InnerRings != null && boundary.InnerRings.Count > 0)
                    {
                        foreach (List<Point> ring in boundary.InnerRings)
                        {
                            PolygonUtils.UnclosePolygon(ring);
                            if (PolygonUtils.IsClockwise(ring))
                                ring.Reverse();
                        }
                    }
                }
            }
            return outValue;
        }

        /// <summary>
        /// Returns a list of multiboundaries that have inner rings smaller than maximumArea removed
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <param name="maximumArea"></param>
        /// <returns></returns>
        public static List<MultiBoundary> RemoveInnerRingsSmallerThan(List<MultiBoundary> multiBoundaries, double maximumArea)
        {
            // The list is cloned first, so the per-boundary call that edits in place only touches
            // the copies.
            List<MultiBoundary> outList = CloneMultiBoundaries(multiBoundaries);
            for (int b = 0; b < outList.Count; b++)
            {
                outList[b] = RemoveInnerRingsSmallerThan(outList[b], maximumArea);
            }
            return outList;
        }

        /// <summary>
        /// Returns a multiboundary that has inner rings smaller than maximumArea removed. Please note that this does not clone the boundary
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <param name="maximumArea"></param>
        /// <returns></returns>
        public static MultiBoundary RemoveInnerRingsSmallerThan(MultiBoundary multiBoundary, double maximumArea)
        {
            if (multiBoundary != null && multiBoundary.Boundaries != null)
            {
                for (int b = 0; b < multiBoundary.Boundaries.Count; b++)
                {
                    if (multiBoundary.Boundaries[b] != null && multiBoundary.Boundaries[b].InnerRings != null && multiBoundary.Boundaries[b].InnerRings.Count > 0)
                    {
                        List<List<Point>> outValue = new List<List<Point>>();

                        for (int r = 0; r < multiBoundary.Boundaries[b].InnerRings.Count; r++)
                        {
                            // Each hole is unclosed before its area is measured, which also
                            // changes the stored ring.
                            PolygonUtils.UnclosePolygon(multiBoundary.Boundaries[b].InnerRings[r]);
                            // Holes with area equal to maximumArea are kept. Only strictly smaller
                            // holes are removed.
                            if (PolygonUtils.PolygonArea(multiBoundary.Boundaries[b].InnerRings[r]) >= maximumArea)
                                outValue.Add(multiBoundary.Boundaries[b].InnerRings[r]);
                        }
                        multiBoundary.Boundaries[b].InnerRings = outValue;
                    }
                }
            }
            return multiBoundary;
        }
        #endregion

        #region Old App File Support

        public static List<Tuple<string, List<Tuple<string, List<List<Point>>>>>> CreateListOfLatLonRingsFromMultiBoundaries(List<MultiBoundary> multiBoundaries)
        {
            List<Tuple<string, List<Tuple<string, List<List<Point>>>>>> outValue = new List<Tuple<string, List<Tuple<string, List<List<Point>>>>>>(multiBoundaries.Count);

            foreach (MultiBoundary mBoundary in multiBoundaries)
            {
                if (mBoundary != null && mBoundary.Boundaries != null)
                {
                    Tuple<string, List<Tuple<string, List<List<Point>>>>> singleBoundary = CreateListOfLatLonRingsFromMultiBoundary(mBoundary);
                    // Null entries and entries with null Boundaries are skipped, so the result can
                    // be shorter than the input.
                    outValue.Add(singleBoundary);
                }
            }
            return outValue;
        }

        public static Tuple<string, List<Tuple<string, List<List<Point>>>>> CreateListOfLatLonRingsFromMultiBoundary(MultiBoundary multiBoundary)
        {
            // The result is created before the null check so a boundary with no single boundaries
            // still yields its name and an empty list.
            Tuple<string, List<Tuple<string, List<List<Point>>>>> outValue = Tuple.Create(multiBoundary.BoundaryName, new List<Tuple<string, List<List<Point>>>>());
            if (multiBoundary != null && multiBoundary.Boundaries != null)
            {
                List<Tuple<string, List<List<Point>>>> innerList = new List<Tuple<string, List<List<Point>>>>();
                foreach (SingleBoundary singleBoundary in multiBoundary.Boundaries)
                {
                    Tuple<string, List<List<Point>>> innerValue = SingleBoundaryHelpers.CreateListOfLatLonRingsFromSingleBoundary(singleBoundary);
                    innerList.Add(innerValue);
                }
                outValue = Tuple.Create(multiBoundary.BoundaryName, innerList);
            }
            return outValue;
        }

        /// <summary>
        /// Given a list of rings, arrange them in a single boundary with rings nested by the distance to the center of the boundary
        /// </summary>
        /// <param name="ringList"></param>
        /// <param name="boundaryName"></param>
        /// <returns></returns>
        public static MultiBoundary RingListToMultiBoundary(List<List<Point>> ringList, string boundaryName = "Un-named boundary")
        {
            // The region name is always "Un-named region". Only the multiboundary name can be
            // chosen.
            return new MultiBoundary(SingleBoundaryHelpers.RingListToSingleBoundary(ringList, "Un-named region"))
            {
                BoundaryName = boundaryName
            };
        }

        /// <summary>
        /// Creates MultiBoundaries from lists of rings. This should be called after creation from UtmRings, since rings shouldn't have distance thresholding or other optimization functions applied
        /// </summary>
        /// <param name="boundariesList"></param>
        /// <returns></returns>
        public static Tuple<string, List<MultiBoundary>> CreateBoundariesFromRings(List<List<Point>> boundariesList)
        {
            string lastError = "";
            //List of Hierarchical boundaries returned by this function
            List<MultiBoundary> outBoundaries = new List<MultiBoundary>();
            boundariesList = RingHelpers.RemoveIdenticalRings(boundariesList);
            if (boundariesList != null && boundariesList.Count > 0)
            {
                List<List<Point>> boundariesListNoDupe = new List<List<Point>>(boundariesList.Count);
                foreach (List<Point> boundary in boundariesList)
                {
                    //Remove the duplicate of the first node if it exists to make our calculations simpler
                    PolygonUtils.UnclosePolygon(boundary);
                    // Rings left empty after unclosing are left out, and the ones kept are copied
                    // so later edits do not touch the caller's lists.
                    if (boundary.Count > 0)
                        boundariesListNoDupe.Add(new List<Point>(boundary));
                }
                // With a single ring there is nothing to nest, so it becomes one region directly.
                if (boundariesListNoDupe.Count > 1)
                {
                    //Check to see if you can. If so, add the contained rings to that region. If not, break it up into individual regions
                    List<List<List<Point>>> nestedBoundaries = new List<List<List<Point>>>();
                    // Rings are sorted largest area first so that a containing ring is always
                    // handled before the rings it contains.
                    List<List<Point>> sortedBoundaries = boundariesList.OrderByDescending(b => PolygonUtils.PolygonArea(b)).ToList();
                    //Get a a count so we aren't continually recalculating boundaries
                    int boundariesCount = sortedBoundaries.Count;
                    for (int b = 0; b < sortedBoundaries.Count; b++)
                    {
                        //Add a region with the current boundary as the start
                        nestedBoundaries.Add(new List<List<Point>>()
                        {
                            sortedBoundaries[b]
                        });
                        for (int r = b + 1; r < boundariesCount; r++)
                        {
                            //Since the boundaries have been sorted by area and are assumed to be rectangle-like, checking that all points are contained is enough
                            if (RingHelpers.RingContainsAllPoints(sortedBoundaries[b], sortedBoundaries[r]))
                            {
                                nestedBoundaries[nestedBoundaries.Count - 1].Add(sortedBoundaries[r]);
                                // A ring that has been nested is removed from the working list so
                                // it does not also start its own region. Decrementing r and
                                // boundariesCount keeps the next ring from being skipped.
                                sortedBoundaries.RemoveAt(r);
                                //Update count and r so we don't skip a boundary
                                r--;
                                boundariesCount--;
                            }
                        }
                    }
                    //Convert the list of rings to a list of boundaries for the MultiBoundary class to handle and add it to outBoundaries
                    foreach (List<List<Point>> nestedBoundary in nestedBoundaries)
                    {
                        MultiBoundary newMBoundary = RingListToMultiBoundary(nestedBoundary);
                        outBoundaries.Add(newMBoundary);
                    }
                }
                else
                {
                    //Convert the list of rings to a list of boundaries for the MultiBoundary class to handle and add it to outBoundaries
                    MultiBoundary newMBoundary = RingListToMultiBoundary(boundariesListNoDupe);
                    outBoundaries.Add(newMBoundary);
                }
            }
            else
            {
                // The first item of the returned tuple is empty on success and holds this message
                // when no rings remain after identical rings are removed.
                lastError = "Wha...? There are no boundaries available for some odd reason...";
            }
            return Tuple.Create(lastError, outBoundaries);
        }

        public static List<List<List<Point>>> MultiBoundaryToRingList(MultiBoundary multiBoundary)
        {
            List<List<List<Point>>> outValue = new List<List<List<Point>>>();
            if (multiBoundary.Boundaries != null && multiBoundary.Boundaries.Count > 0)
            {
                foreach (SingleBoundary singleBoundary in multiBoundary.Boundaries)
                {
                    // The output holds one ring list per single boundary, in the same order as
                    // Boundaries.
                    outValue.Add(SingleBoundaryHelpers.SingleBoundaryToRingList(singleBoundary));
                }
            }
            return outValue;
        }
        #endregion
    }
}
