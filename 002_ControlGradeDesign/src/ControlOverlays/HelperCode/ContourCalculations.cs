/*
 * Traces grade-following lines across an elevation raster and converts between distance along a
 * line and elevation change. CalculateContourPaths chooses the left, right or both directions.
 * calculateContours finds each contour's start point on the start line, by distance along it or by
 * elevation offset, and picks neighbouring contours to avoid. calculateContour seeds a path and
 * ExtendContour steps it at the target grade until it leaves the raster, meets a stop line,
 * crosses itself or another contour, or finds no heading. Paths and stop reasons are written back
 * onto each Contour.
 */
using ControlOverlays.ContoursTool.ContourModels;
using CommonLib.HelperCode;
using MapLib;
using Shapes2DHelper;
using SurfaceLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace ControlOverlays.HelperCode
{
    /// <summary>
    /// Holds only static methods and no state, so each call depends only on its arguments and the
    /// Contour objects it writes to.
    /// </summary>
    public class ContourCalculations
    {
        /// <summary>
        /// Writes PathLeft/PathRight and the matching stop reasons onto every contour in the set;
        /// when the set has no contours nothing is computed or changed.
        /// </summary>
        public static void CalculateContourPaths(RasterStore rasterStore, ContourSet contourSet,
                                                IEnumerable<ObservableCollection<Point>> stopLines)
        {
            var isUphill = contourSet.IsUphill;
            var kernelWidth = contourSet.KernelWidth;

            // The null-conditional makes a null Contours list behave like an empty one, so both
            // skip the raster smoothing below.
            if (contourSet.Contours?.Any() == true)
            {
                var gradePercent = contourSet.SlopePercent;
                var horizontalStartingSteps = contourSet.HorizontalStartingSteps;
                var stepDistance = contourSet.SampleDistance;

                // The smoothed raster is built once here and shared by every contour and both
                // directions in this call.
                var inputRaster = contourSet.GetSmoothedRasterForContouring(rasterStore);

                var contours = contourSet.Contours;
                var initialDirection = contourSet.InitialContourDirection;
                switch (initialDirection)
                {
                    // Left runs first, so its freshly written PathLeft results are already present
                    // when the right pass picks the contours it must avoid.
                    case Handedness.Both:
                        calculateContours(contours, inputRaster, stopLines, contourSet.StartLine, horizontalStartingSteps, gradePercent, stepDistance, Handedness.Left, kernelWidth, isUphill);
                        // With ReverseRightGrade the right side uses the negated grade, e.g. 2
                        // becomes -2, so the two sides slope opposite ways from the start.
                        calculateContours(contours, inputRaster, stopLines, contourSet.StartLine, horizontalStartingSteps, contourSet.ReverseRightGrade ? -1 * gradePercent : gradePercent, stepDistance, Handedness.Right, kernelWidth, isUphill);
                        break;
                    case Handedness.Right:
                        calculateContours(contours, inputRaster, stopLines, contourSet.StartLine, horizontalStartingSteps, gradePercent, stepDistance, Handedness.Right, kernelWidth, isUphill);
                        // Clears the side not computed so stale paths from an earlier run are not
                        // shown alongside the new ones.
                        foreach (var c in contours)
                        {
                            c.PathLeft = null;
                            c.LeftStopReason = ContourStopReason.none;
                        }
                        break;
                    case Handedness.Left:
                        calculateContours(contours, inputRaster, stopLines, contourSet.StartLine, horizontalStartingSteps, gradePercent, stepDistance, Handedness.Left, kernelWidth, isUphill);
                        foreach (var c in contours)
                        {
                            c.PathRight = null;
                            c.RightStopReason = ContourStopReason.none;
                        }
                        break;
                }

            }


            return;
        }

        /// <summary>
        /// Turns an elevation difference into a distance along the line: it finds where the line
        /// reaches the start elevation plus or minus verticalDistance and measures to that point,
        /// falling back to returning verticalDistance unchanged.
        /// </summary>
        public static double CalculateHorizontalDistance(double verticalDistance, bool isUphill, RasterStoreFast raster, List<Point> line)
        {
            // This fallback is returned when there is no raster, fewer than two points, no
            // elevation at the start, no matching point, or a measuring error.
            double horizontalDistance = verticalDistance;

            if (raster != null && line?.Count >= 2)
            {
                double pointElev = raster.GetRasterValueClosestQuad(line[0]);
                // The first vertex may lie off the raster, so the first segment is sampled for the
                // first cell that has data.
                if (pointElev == raster.NullValue) // try to find elevation along the line
                {
                    var startPoint = getFirstElevationPointFromSegment(raster, line[0], line[1]);
                    pointElev = raster.GetRasterValueClosestQuad(startPoint);
                }
                if (pointElev != raster.NullValue)
                {
                    // For example, a start elevation of 100 with verticalDistance 2 targets 102
                    // uphill or 98 downhill.
                    var desiredElev = pointElev + (isUphill ? verticalDistance : -verticalDistance);

                    int? foundIndex;
                    // The lambda maps raster null values to null so the search can tell missing
                    // cells from real elevations.
                    var xz = line.PolylineToPointFromElevation(desiredElev, utm =>
                        {
                            var val = raster.GetRasterValueClosestQuad(utm); 
                            return val == raster.NullValue ? null : (double?)val;
                        }, out foundIndex);

                    // A match on the final vertex index is rejected, so only points found inside a
                    // segment that has a following vertex are measured.
                    if (xz.HasValue && foundIndex.HasValue && foundIndex.Value < line.Count - 1)
                    {
                        // An InvalidOperationException from measuring is logged and swallowed,
                        // leaving the fallback value in place.
                        try
                        {
                            horizontalDistance = line.DistanceOfPointAlongLine(xz.Value);
                        }
                        catch (InvalidOperationException ex)
                        {
                            Console.WriteLine("Getting horizontal contour start distance error: " + ex.Message);
                        }
                    }
                }
            }
            //else - if not, simple comparison of horizontal distance to vertical

            return horizontalDistance;
        }

        /// <summary>
        /// The inverse of CalculateHorizontalDistance: it returns the absolute elevation difference
        /// between the line's start and the point horizontalDistance along it, or
        /// horizontalDistance itself when either elevation is missing.
        /// </summary>
        public static double CalculateVerticalDistance(double horizontalDistance, RasterStoreFast raster, List<Point> line)
        {
            double verticalDistance = horizontalDistance;

            // With no raster or fewer than two points the distance is returned as is.
            if (raster != null && line?.Count >= 2)
            {
                var pointElev = raster.GetRasterValueClosestQuad(line[0]);
                // Same search as in CalculateHorizontalDistance for a start point that has
                // elevation data.
                if (pointElev == raster.NullValue) // try to find elevation along the line
                {
                    var startPoint = getFirstElevationPointFromSegment(raster, line[0], line[1]);
                    pointElev = raster.GetRasterValueClosestQuad(startPoint);
                }
                if (pointElev == raster.NullValue)
                {
                    verticalDistance = horizontalDistance;
                }
                else if (line.GetLineSegmentIndexFromDistance(horizontalDistance) < line.Count - 1)
                {
                    // The distance lies within the line, so the end elevation is sampled at that
                    // point; e.g. start 100 and end 97.5 give 2.5, whichever is higher.
                    var endPoint = line.PointAtDistanceAlongLine(horizontalDistance);

                    var endElev = raster.GetRasterValueClosestQuad(endPoint);

                    verticalDistance = endElev == raster.NullValue ? horizontalDistance : Math.Abs(pointElev - endElev);
                }
                else
                {
                    // The distance runs past the last segment, so the line's final vertex is used
                    // as the end point instead.
                    var endElev = raster.GetRasterValueClosestQuad(line.Last());

                    verticalDistance = endElev == raster.NullValue ? horizontalDistance : Math.Abs(pointElev - endElev);
                }
            }

            //else - if not, simple comparison of horizontal distance to vertical
            return verticalDistance;
        }

        /// <summary>
        /// Computes one direction for every contour: it finds each start point and heading, picks
        /// the contours to avoid, traces the path, and stores it with its stop reason on that side.
        /// </summary>
        static void calculateContours(ObservableCollection<Contour> contours, RasterStoreFast rasterStore, IEnumerable<ObservableCollection<Point>> stopLines,
                                        ObservableCollection<Point> startLine, bool areHorizontalDistances, double slopePercent, double stepDistance, Handedness contourHandedness,
                                        double kernelWidth, bool isUphill)
        {
            var grid = rasterStore.Grid;
            var envelope = rasterStore.Envelope;
            var nullValue = rasterStore.NullValue;
            var rasterCellWidth = rasterStore.CellWidth;
            // Converts the smoothing width from map units into raster cells, at least 2; e.g.
            // width 3 on 1-unit cells gives 3, and width 0.5 gives 2.
            int kernelWidthSample = Math.Max(2, (int)Math.Ceiling(kernelWidth / rasterCellWidth));
            // No contour has this start distance, so the first traced contour gets no neighbours
            // to avoid.
            var previousStartDistance = double.MinValue;

            foreach (var contour in contours)
            {
                var startDistance = contour.StartDistance;
                // With no start line the contours are left untouched.
                if (startLine != null)
                {
                    // A single start point has no segment, so the heading comes from the terrain
                    // aspect there, turned 90 degrees to the chosen side.
                    if (startLine.Count == 1)
                    {
                        // The last argument is a fixed 5-cell kernel, not the kernelWidthSample
                        // computed above.
                        var slopeAndDirection = TopoLib.GridCalcs.CalculateAspectSlopeAndElevation(grid, envelope, nullValue, startLine[0], 5);
                        var contourLineDirection = contourHandedness == Handedness.Right ? AngleCalcs.AngleAdd(slopeAndDirection.Item1, 90) : AngleCalcs.AngleAdd(slopeAndDirection.Item1, -90);
                        (var contourPoints, var reason) = calculateContour(startLine[0], contourLineDirection, slopePercent, stepDistance, grid, envelope, nullValue, stopLines, kernelWidthSample, new List<Contour>());

                        if (contourHandedness == Handedness.Right)
                        {
                            contour.PathRight = contourPoints;
                            contour.RightStopReason = reason;
                        }
                        else
                        {
                            contour.PathLeft = contourPoints;
                            contour.LeftStopReason = reason;
                        }
                    }
                    else
                    {
                        var startElev = rasterStore.GetRasterValueClosestQuad(startLine[0]);
                        // Only contours with a different start distance and a non-empty left path
                        // are candidates to avoid.
                        var contoursWithPaths = contours.Where(c => c.StartDistance != contour.StartDistance && (c.PathLeft?.Any() ?? false)).ToList();
                        Point? contourStart = null;
                        double startDir = 0;
                        // StartDistance is read either as a length along the start line or as an
                        // elevation offset from its first point.
                        if (areHorizontalDistances)
                        {
                            // Finds the segment holding the distance; a distance past the end
                            // leaves contourStart null.
                            var index = startLine.ToList().GetLineSegmentIndexFromDistance((double)startDistance);
                            if (index < startLine.Count - 1)
                            {
                                var seg_dir = GeoCalcs.Points2Bearing(startLine[index], startLine[index + 1]);
                                startDir = AngleCalcs.AngleAdd(seg_dir, (contourHandedness == Handedness.Right) ? 90 : -90);
                                // Subtracts the length up to the segment's first vertex; e.g.
                                // distance 25 with 20 reached at that vertex moves 5 along the
                                // segment.
                                var seg_dist = (double)startDistance - startLine.ToList().DistanceToLineSegment(index);
                                contourStart = GeoCalcs.MovePoint(startLine[index], seg_dir, seg_dist);
                            }
                        }
                        else
                        {
                            // As in the public helpers, an off-raster first vertex is replaced by
                            // the first cell with data on the first segment.
                            if (startElev == rasterStore.NullValue)
                            {
                                var startPoint = getFirstElevationPointFromSegment(rasterStore, startLine[0], startLine[1]);
                                startElev = rasterStore.GetRasterValueClosestQuad(startPoint);
                            }

                            if (startElev != rasterStore.NullValue)
                            {
                                // The target elevation lies StartDistance above or below the start
                                // elevation, depending on isUphill.
                                var desiredElev = startElev + (isUphill ? (double)startDistance : -(double)startDistance);
                                int? foundIndex;
                                contourStart = startLine.PolylineToPointFromElevation(desiredElev, utm =>
                                { var val = RasterMorphs.GetRasterValueClosestQuad(rasterStore, utm); return val == rasterStore.NullValue ? null : (double?)val; }, out foundIndex);
                                // If the match has no following vertex, startDir stays 0 while the
                                // found point is still used as the start.
                                if (foundIndex.HasValue && foundIndex.Value < startLine.Count - 1)
                                {
                                    var index = foundIndex.Value;
                                    startDir = AngleCalcs.AngleAdd(GeoCalcs.Points2Bearing(startLine[index], startLine[index + 1]), (contourHandedness == Handedness.Right) ? 90 : -90);
                                }
                            }
                        }
                        // Without a start point this side gets an empty path, and
                        // previousStartDistance is not advanced.
                        if (!contourStart.HasValue)
                        {
                            if (contourHandedness == Handedness.Right)
                            {
                                contour.PathRight = new List<XYZPoint>();
                                contour.RightStopReason = ContourStopReason.startPointNullValue;
                            }
                            else
                            {
                                contour.PathLeft = new List<XYZPoint>();
                                contour.LeftStopReason = ContourStopReason.startPointNullValue;
                            }
                            continue;
                        }

                        var contourLineDirection = startDir;

                        // Restricts the avoidance checks to contours next to this one in start
                        // distance.
                        var nearbyContours = pickNearbyContours(contoursWithPaths, startDistance, previousStartDistance);

                        (var contourPoints, var reason) = calculateContour(contourStart.Value, contourLineDirection, slopePercent, stepDistance, grid, envelope, nullValue, stopLines, kernelWidthSample, nearbyContours);

                        if (contourHandedness == Handedness.Right)
                        {
                            contour.PathRight = contourPoints;
                            contour.RightStopReason = reason;
                        }
                        else
                        {
                            contour.PathLeft = contourPoints;
                            contour.LeftStopReason = reason;
                        }

                        // Recorded only after a successful trace, so a contour whose start failed
                        // is skipped when choosing neighbours.
                        previousStartDistance = startDistance;
                    }
                }
            }
        }

        /// <summary>
        /// Walks from pointA toward pointB and returns the first sample that has raster data, or
        /// pointA if none does.
        /// </summary>
        private static Point getFirstElevationPointFromSegment(RasterStoreFast raster, Point pointA, Point pointB)
        {
            var maxSegmentLengthMeters = raster.CellWidth;

            // Splitting the segment into pieces no longer than one cell keeps the sampling step
            // from skipping cells.
            var line = new List<Point>() { pointA, pointB }.LimitSegmentLength(maxSegmentLengthMeters).ToList();
            for (int i = 0; i < line.Count; i++)
            {
                var qq = raster.GetRasterValueClosestQuad(line[i]);
                if (qq != raster.NullValue)
                {
                    return line[i];
                }
            }
            return pointA;
        }

        /// <summary>
        /// Chooses the contours the new path must not cross, grouped by start distance.
        /// </summary>
        private static List<Contour> pickNearbyContours(List<Contour> existing, double startDistance, double previousStartDistance)
        {
            var nearbyContours = new List<Contour>();
            // Several contours may share a start distance, so the distances are deduplicated and
            // sorted to find neighbours by position.
            var dists = existing.Select(cr => cr.StartDistance).Distinct().ToList();
            dists.Sort();
            var index = dists.IndexOf(startDistance);
            // An unknown start distance falls back to the contours at the previous distance, which
            // is empty when nothing matches it.
            if (index == -1)
            {
                nearbyContours.AddAll(existing.Where(cr => cr.StartDistance == previousStartDistance));
                return nearbyContours;
            }
            nearbyContours = new List<Contour>();
            // Otherwise it takes the contours at the same distance plus those at the next lower
            // and higher distances; e.g. with 10, 20, 30 and start 20 it returns all three groups.
            nearbyContours.AddAll(existing.Where(cr => cr.StartDistance == startDistance));
            if (index > 0)
            {
                nearbyContours.AddAll(existing.Where(cr => cr.StartDistance == dists[index - 1]));
            }
            if (index < dists.Count - 1)
            {
                nearbyContours.AddAll(existing.Where(cr => cr.StartDistance == dists[index + 1]));
            }
            return nearbyContours;
        }

        /// <summary>
        /// Seeds a path at startPoint with its raster elevation, extends it, then simplifies it.
        /// </summary>
        private static (List<XYZPoint>, ContourStopReason) calculateContour(Point startPoint,
                                                                              double contourLineDirection,
                                                                              double slopePercent,
                                                                              double stepDistance,
                                                                              double[,] grid,
                                                                              Rect envelope,
                                                                              double nullValue,
                                                                              IEnumerable<ObservableCollection<Point>> stopLines,
                                                                              int kernelWidth,
                                                                              List<Contour> contoursToAvoid)
        {

            var sp = new XYZPoint(startPoint.X, startPoint.Y, grid.GetRasterValueClosestQuad(envelope, nullValue, startPoint.X, startPoint.Y));
            // Treats both the null value and values above 1e300 as off the raster, giving an empty
            // path.
            if (sp.Z == nullValue || sp.Z > 1e300) return (new List<XYZPoint>(), ContourStopReason.hittingTheEdge);



            var cPath = new ContourPath(sp);

            var reason = ExtendContour(cPath, contourLineDirection, slopePercent, stepDistance, grid, envelope, nullValue, stopLines, kernelWidth, contoursToAvoid);
            // Douglas-Peucker with tolerance 1.0 removes vertices within that distance of the
            // simplified line, ignoring Z; the stop reason is returned as given by ExtendContour.
            return (LineSimplifier.DouglasPeuckerReduction2D(cPath.Path, 1.0).ToList(), reason);
        }

        /// <summary>
        /// Appends points to the end of contourPath until a stop reason is set or the path reaches
        /// 5000 points; in that last case it returns none.
        /// </summary>
        public static ContourStopReason ExtendContour(ContourPath contourPath,
                                                        double contourLineDirection,
                                                        double slopePercent,
                                                        double stepDistance,
                                                        double[,] grid,
                                                        Rect envelope,
                                                        double nullValue,
                                                        IEnumerable<ObservableCollection<Point>> stopLines,
                                                        int kernelWidth,
                                                        List<Contour> contoursToAvoid = null
                                                        )
        {
            ContourStopReason reason = ContourStopReason.none;

            bool isLastStep = false; //This is specially implemented to stop the propagation of contours when they hit the field borders. Otherwise, the main while loop could iterate up to five times while running over void.


            bool stopContour = false;
            // Every step starts from the end of the existing path, so the method can also continue
            // a path that already has points.
            XYZPoint lastPoint = contourPath.Path[contourPath.Count - 1];
            Point enpointUTM = contourPath.Path2D[contourPath.Count - 1];
            double testDirection = contourLineDirection;
            double where = double.NaN;


            // Aspect and terrain slope are sampled once at the path end and not refreshed while
            // stepping.
            var slopeAndDirection = TopoLib.GridCalcs.CalculateAspectSlopeAndElevation(grid, envelope, nullValue, enpointUTM, kernelWidth); // aspect is relative to north instead of x axis so 0() is straight up to the top of the screen
            var aspect = slopeAndDirection.Item1;
            var terrainSlope = slopeAndDirection.Item2;

            int desiredDirection = -1;

            // Later points carry designed Z values rather than raster values. For example slope 2,
            // step 10, raster 100.3 and path Z 100.0 give 2 + 100*0.3/10 = 5.
            var bottomElevation = grid.GetRasterValueClosestQuad(envelope, nullValue, lastPoint.X, lastPoint.Y);
                                                                                                                 //to avoid problems on strong slopes with small steps and low DEM resolution, take 1st derivative into account	
            double adjustedSlopePercent = slopePercent + 100 * (bottomElevation - lastPoint.Z) / stepDistance;

            {
                // When the target grade is below the terrain slope there are two headings that
                // meet it, on either side of the aspect.
                var rDegreeRelation = adjustedSlopePercent / terrainSlope;
                if (Math.Abs(rDegreeRelation) < 1.0) // asin isn't defined outside of -1 to 1
                {
                    // E.g. a ratio of 0.5 gives asin 30 degrees, so with aspect 180 the candidates
                    // are 120 and 240.
                    double hypAngle_1 = aspect.AngleAdd(-90).AngleAdd(UnitConversions.Rad2Deg(Math.Asin(rDegreeRelation)));
                    double hypAngle_2 = aspect.AngleAdd(90).AngleAdd(-1 * UnitConversions.Rad2Deg(Math.Asin(rDegreeRelation)));
                    // The candidate nearer the requested direction wins; desiredDirection records
                    // which side, which later sets the turn sign. With no valid ratio the
                    // requested direction and -1 are kept.
                    if ((Math.Abs(AngleCalcs.DifferenceBetweenAngles(contourLineDirection, hypAngle_1))) < (Math.Abs(AngleCalcs.DifferenceBetweenAngles(contourLineDirection, hypAngle_2))))
                    {
                        testDirection = hypAngle_1;
                        desiredDirection = 1;
                    }
                    else
                    {
                        testDirection = hypAngle_2;
                        desiredDirection = -1;
                    }
                }
            }

            // Each pass adds at most one point; the 5000-point cap bounds the loop on flat or
            // looping terrain.
            while (!(reason != ContourStopReason.none || stopContour || isLastStep || contourPath.Count >= 5000))
            {
                Point lastPointUTM = new Point(lastPoint.X, lastPoint.Y);
                var distFrom = contourPath.Path2D;
                double bestDirection = testDirection;
                double limit = 360; // prevent infinite loops, 180 would be to reverse - these are arbitrary, just don't want it to get way too far off
                double degreesMoved = 0;
                bool backwards = false;
                Point testPointUTM;
                XYZPoint nextPoint = null;

                // These drive a halving search: the turn step starts at 10 degrees and halves each
                // time the grade error changes sign.
                bool setMinDist = true;
                int minDistFlip = 0;
                double minDist = double.PositiveInfinity;
                double minDegrees = 10;
                do
                {
                    // The candidate is one step from the current path end along the trial heading.
                    testPointUTM = GeoCalcs.MovePoint(distFrom[distFrom.Count - 1], testDirection, stepDistance);
                    var testPointElevation = grid.GetRasterValueClosestQuad(envelope, nullValue, testPointUTM.X, testPointUTM.Y); // get elev

                    if (isLastStep) //This special case is when the point of the current iteration is going to be the last one of the path
                    {
                        nextPoint = new XYZPoint(testPointUTM.X, testPointUTM.Y, testPointElevation);

                    }
                    else if (testPointElevation == nullValue)
                    {
                        // An off-raster candidate ends the search at once and is handled below as
                        // an edge.
                        backwards = true;
                        nextPoint = new XYZPoint(testPointUTM.X, testPointUTM.Y, testPointElevation);

                    }
                    else
                    {
                        // The grade error is the drop per distance in percent minus the target; 0
                        // means the step matches the designed slope exactly.
                        double testPointElevationAnglePercent = 100.0 * (lastPoint.Z - testPointElevation)
                                                                / GeoCalcs.Distance(lastPointUTM, testPointUTM) - slopePercent;
                        double absDiffPercent = Math.Abs(testPointElevationAnglePercent);
                        // The heading with the smallest error is kept to seed the next step, even
                        // if a later trial is accepted.
                        if (absDiffPercent < minDist)
                        {
                            bestDirection = testDirection;
                            minDist = absDiffPercent;
                        }
                        if (setMinDist)
                        {
                            minDistFlip = Math.Sign(testPointElevationAnglePercent);
                            setMinDist = false;
                        }
                        else if (Math.Sign(testPointElevationAnglePercent) != minDistFlip)
                        {
                            // flipped sides so correction was too much, try again
                            minDistFlip *= -1;
                            // After a sign change the turn step halves: 10, 5, 2.5, 1.25, then
                            // 0.625 is below 1 and the current trial is accepted.
                            minDegrees /= 2;
                            if (minDegrees < 1)
                            {
                                // tolerate weird behavior and GIS errors and give up, accepting the current point as good enough                                            
                                backwards = true;
                                absDiffPercent = 0;
                            }
                        }

                        // Errors under 0.02 percent, or a forced zero, accept the current trial
                        // point.
                        if (absDiffPercent < 0.02)
                        {
                            backwards = true;
                            nextPoint = new XYZPoint(testPointUTM.X, testPointUTM.Y, testPointElevation); // use the testpointelevation, must be the closest value since we tested it
                        }
                        else
                        {
                            // The turn sign follows the current error sign and the side chosen
                            // earlier, so headings move toward the target grade.
                            double testTurnDirection = -1.0 * minDistFlip * desiredDirection * minDegrees;
                            degreesMoved += testTurnDirection;
                            // Turning 360 degrees in total gives up with no point, which leads to
                            // contourLineOutOfRange.
                            if (Math.Abs(degreesMoved) >= limit)
                            {
                                backwards = true;
                            }
                            else
                            {
                                testDirection = (testDirection + testTurnDirection).NormalizeAngle0To360();
                            }
                        }
                    }
                } while (!(backwards || isLastStep));
                // The next step starts from the best heading found, not necessarily the one
                // accepted.
                testDirection = bestDirection;

                if (nextPoint == null) // kludge, if entire segment is along the perpendicular hyp then it has no final point
                {
                    reason = ContourStopReason.contourLineOutOfRange;
                }
                else if (nextPoint.Z == nullValue)
                {
                    // Near an edge the step is halved and the same pass repeats; the smaller step
                    // stays for the rest of this call. E.g. 2, 1, 0.5, 0.25, then the path stops.
                    if (stepDistance > 0.25)
                    {
                        stepDistance = stepDistance / 2;
                    }
                    else
                    {
                        isLastStep = true;
                        reason = ContourStopReason.hittingTheEdge;
                    }
                }
                else if (ExtraPointWouldCauseSelfIntersection(distFrom, testPointUTM))
                {
                    // The point is not added when the new segment would cross the existing path.
                    reason = ContourStopReason.selfIntersectionError;
                }
                else
                {
                    var dist = GeoCalcs.Distance(lastPointUTM, testPointUTM);
                    // Z is set from the designed grade instead of the raster; e.g. slope 2 over a
                    // step of 10 lowers Z by 0.2.
                    nextPoint.Z = lastPoint.Z - 0.01 * slopePercent * dist;// adjust/equalize to contour data, try to prevent spikes

                    if (stopLines != null && stopLines.Any())
                    {
                        foreach (var stopLine in stopLines)
                        {
                            // The segment from the path end to the candidate is tested against
                            // each stop line; where receives its crossing position.
                            if (contourPath.Path2D[contourPath.Count - 1].LineSegmentIntersectsPath(
                                testPointUTM, (IReadOnlyList<Point>)stopLine, ref where))
                            {
                                reason = ContourStopReason.reachedTheStopLine;
                                break;
                            }
                        }
                    }

                    // where is used as the fraction along the step, e.g. 0.4 from (0,0,10) to
                    // (10,0,9.8) gives (4,0,9.92).
                    if (reason == ContourStopReason.reachedTheStopLine)
                    {
                        // Trim this nextpoint back to its stopline intersection
                        var np2 = new XYZPoint(lastPoint.X + where * (nextPoint.X - lastPoint.X),
                                    lastPoint.Y + where * (nextPoint.Y - lastPoint.Y),
                                    lastPoint.Z + where * (nextPoint.Z - lastPoint.Z));
                        contourPath.Add(np2);
                        lastPoint = np2;
                    }
                    else
                    {
                        contourPath.Add(nextPoint);
                        lastPoint = nextPoint;
                    }

                    // Other contours are checked only after this point is added, so a stop here
                    // leaves the crossing segment on the path.
                    if (reason == ContourStopReason.none)
                    {
                        // add this check (besides the previous contour) to make sure we do not bump into other contour lines if there are a lot of stop lines around
                        if (contoursToAvoid != null && contourPath.Count > 2)
                        {
                            foreach (var c in contoursToAvoid)
                            {
                                // Checks the segment just added, from the previous end to
                                // nextPoint, against each side that has results.
                                if (c.HasRightResults && contourPath.Path[contourPath.Count - 2].LineSegmentIntersectsPath(
                                                                                    nextPoint, c.PathRight, ref where))
                                {
                                    reason = ContourStopReason.reachedAnotherContour;
                                    break;
                                }
                                if (c.HasLeftResults && contourPath.Path[contourPath.Count - 2].LineSegmentIntersectsPath(
                                                                                        nextPoint, c.PathLeft, ref where))
                                {
                                    reason = ContourStopReason.reachedAnotherContour;
                                    break;
                                }
                            }

                        }
                    }
                }
            }
            // The reason explains why stepping ended, which callers store on the Contour.
            return reason;
        }


        /// <summary>
        /// Tests whether a segment from the path's last point to newPoint crosses the existing
        /// path.
        /// </summary>
        public static bool ExtraPointWouldCauseSelfIntersection(List<Point> countourPoints, Point newPoint)
        {
            bool doesIntersect = false;
            int count = countourPoints.Count;
            // With fewer than three points no crossing is reported.
            if (count >= 3)
            {
                double where = 0.0;
                doesIntersect = countourPoints[count - 1].LineSegmentIntersectsPath(newPoint, (IReadOnlyList<Point>)countourPoints, ref where);
            }
            return doesIntersect;
        }

    }
}
