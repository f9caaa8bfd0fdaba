/*
 * Replaces the elevations of a raster with slope-limited grades laid out along a path. The path's
 * ends are pushed past the raster envelope, and parallel offset polylines cover the envelope in
 * strips of equal width. Each strip is sampled into runs of nearby data, and each run is split at
 * its highest station. Each side is cut into segments and fitted by MultiFit.TraditionalMultifit,
 * with negated slope bounds before the high point. A second pass sends every non-null cell to its
 * nearest strip and fitted run and writes the fitted elevation into a clone. ProcessSolidStrip is
 * a separate routine that clamps the slopes between consecutive points by repeated adjustment.
 */
using CommonLib.HelperCode;
using MapLib;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Media3D;
using SurfaceLib.HelperCode;

namespace SurfaceLib
{
    public static class MultiFitTwoWay
    {
        /// <summary>
        /// Builds a two-point path, one unit long, through the envelope centre along the heading.
        /// The main overload extends both ends past the envelope, so the short length does not
        /// limit coverage.
        /// </summary>
        public static RasterStoreFast Process(RasterStoreFast inRaster,
            double headingDegrees, double stripWidth, double segmentLength, double ratio,
            double minSlopePercent, double maxSlopePercent,
            CancellationToken cancellationToken = default,
            ProgressChangedEventHandler progress = null
            )
        {
            var center = inRaster.Envelope.GetCenter();
            var path = new List<Point>() { center, center + GeoCalcs.HeadingVector(headingDegrees, 1) };
            return Process(inRaster, path, stripWidth, segmentLength, ratio, minSlopePercent, maxSlopePercent, cancellationToken, progress);
        }

        public static RasterStoreFast Process(RasterStoreFast inRaster,
            List<Point> path, double stripWidth, double segmentLength, double ratio,
            double minSlopePercent, double maxSlopePercent,
            CancellationToken cancellationToken = default,
            ProgressChangedEventHandler progress = null
            )
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Divides the envelope's width and height when the extra lateral margin, sideSafety,
            // is computed below.
            const double SafetyHeightDivisor = 8;

            inRaster.ThrowIfArgNull("inRaster", "Cannot process Multi-Fit without a surface.");
            path.ThrowIfArgNull("path", "Cannot process Multi-Fit of a null path.");
            // Two distinct points are needed to give the path a direction.
            if (path == null || !path.CountIsGreaterOrEqualTo(2))
            {
                throw new ArgumentOutOfRangeException("path", "Cannot process Multi-Fit of a path with less than two points.");
            }

            var envelope = inRaster.Envelope;
            // ToList makes a new list, so the trimming and end extension below do not alter the
            // caller's list.
            var work = path?.ToList();

            // Drops repeated leading points but keeps at least two, so work[0] to work[1] gives a
            // usable direction; e.g. A,A,A,B,C becomes A,B,C.
            while (work.Count > 2 && work[0] == work[1])
            {
                work.RemoveAt(0);
            }
            // Does the same at the end, so the last leg has a nonzero length.
            while (work.Count > 2 && work[work.Count - 2] == work[work.Count - 1])
            {
                work.RemoveAt(work.Count - 1);
            }

            // The count does not change after this point, because the end extension replaces
            // endpoints in place.
            int lastIndex = work.Count - 1;

            // After trimming, the first two points can only be equal when two identical points
            // remain, which happens only if every input point was the same.
            if (work[0] == work[1])
            {
                throw new ArgumentOutOfRangeException("path", "Cannot process Multi-Fit of a path composed of a single point.");
            }

            var p0 = work[0];

            // An endpoint inside the envelope is moved outward along its leg until all four
            // envelope corners lie behind it, plus one unit, so the strips span the whole raster
            // lengthwise.
            if (envelope.Contains(p0))
            {
                var direction = p0 - work[1];
                // distanceToAllOutside takes a dot product with this vector, which measures
                // distance only for a unit vector.
                direction.Normalize();
                double distance = distanceToAllOutside(envelope, work[1], direction) + 1;
                work[0] = work[1] + distance * direction;
            }

            var pLast = work.Last();

            if (envelope.Contains(pLast))
            {
                var direction = pLast - work[lastIndex - 1];
                direction.Normalize();
                double distance = distanceToAllOutside(envelope, work[lastIndex - 1], direction) + 1;
                work[lastIndex] = work[lastIndex - 1] + distance * direction;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // The second pass writes only into this clone's grid; cells it does not match are left
            // as they are.
            var result = inRaster.Clone();

            cancellationToken.ThrowIfCancellationRequested();

            (double xNegative, double xPositive) = work.MaxDistancesToLine(envelopePoints(envelope).ToList());
            
            // xNegative and xPositive hold the largest distances of the sixteen envelope sample
            // points from the path on each side. The added margin is one eighth of the longer
            // side, capped by the shorter side: 800 by 200 gives 100, and 800 by 50 gives 50.
            double sideSafety = Math.Max(Math.Min(envelope.Width / SafetyHeightDivisor, envelope.Height), Math.Min(envelope.Height / SafetyHeightDivisor, envelope.Width));
            xNegative += sideSafety;
            xPositive += sideSafety;
            double halfStripWidth = 0.5 * stripWidth;

            // Strip 0 already covers half a width on each side of the path. Reach 47 and width 10
            // give ceil(42/10) = 5 strips, and the last one covers 45 to 55.
            int nNegativeStrip = (int) Math.Ceiling((xNegative - halfStripWidth) / stripWidth);
            int nPositiveStrip = (int) Math.Ceiling((xPositive - halfStripWidth) / stripWidth);

            cancellationToken.ThrowIfCancellationRequested();

            // leftStrip[j] is offset j+1 strip widths from the path; the k loop maps negative k to
            // leftStrip[-k-1] and positive k to rightStrip[k-1].
            var leftStrip = work.GetOffsettPolylines(stripWidth, Handedness.Left, (uint)nNegativeStrip);
            var rightStrip = work.GetOffsettPolylines(stripWidth, Handedness.Right, (uint)nPositiveStrip);

            double inCellWidth = inRaster.CellWidth;

            // Uses at least two steps per segment, otherwise about one step per input cell, with
            // the double truncated. For example, segmentLength 20 and cell width 1.5 give 13 steps
            // of about 1.538.
            int nStep = (int) Math.Max(2, segmentLength / inCellWidth);
            double mainStep = segmentLength / nStep;
            // The lateral spacing is at most one cell and at most a third of the strip. It is then
            // shrunk so that nSideStep steps plus half a step fill the half width: strip 10 and
            // cell 1 give 5 steps of 5/5.5 ≈ 0.909, with the outermost samples at ±4.545.
            double deltaSide = Math.Min(stripWidth / 3, inCellWidth);
            int nSideStep = (int) Math.Ceiling(halfStripWidth / deltaSide);
            deltaSide = halfStripWidth / (nSideStep + 0.5);
            // X is the step along the path and Y the lateral step, as sampleAlongPath reads them.
            var stepSizes = new Point(mainStep, deltaSide);

            cancellationToken.ThrowIfCancellationRequested();
            
            // Keyed by strip index k, with one stripResult per fitted side of each run in
            // production order; all results under one key share that strip's path.
            var intermediate = new Dictionary<int, List<stripResult>>();

            // Skips null or empty fits, so every stored stripResult has at least one plane, which
            // its First and Last calls need.
            void tryAddIntermediate(int stripIndex, List<Point> pathLine, double xStart, double xEnd, List<StripSegmentParams> optimizedPlanes)
            {
                if (optimizedPlanes != null && optimizedPlanes.Any())
                {
                    var newResult = new stripResult(pathLine, xStart, xEnd, optimizedPlanes);
                    if (intermediate.TryGetValue(stripIndex, out var stripResults))
                    {
                        stripResults.Add(newResult);
                        return;
                    }
                    else
                    {
                        intermediate[stripIndex] = new List<stripResult>() { newResult };
                    }
                }
            }


            for (int k = -nNegativeStrip; k <= nPositiveStrip; k++)
            {
                // Strips fill the first half of progress, from 0 to just under 50; the cell pass
                // reports 50 to 100.
                progress.Report((int)(((double)(k + nNegativeStrip) / (nNegativeStrip + nPositiveStrip + 1)) * 50));

                cancellationToken.ThrowIfCancellationRequested();

                var stripPath = k < 0 ? leftStrip[-k - 1] : k > 0 ? rightStrip[k - 1] : work;

                // Each stripContext is a run whose valid samples have no gap along the strip
                // longer than segmentLength.
                foreach (var stripContext in sampleAlongPath(inRaster, stripPath, stepSizes, nSideStep, segmentLength, cancellationToken))
                {
                    (var downSegments, var upSegments) = stripContext.SplitIntoSegments(segmentLength, stripWidth, cancellationToken);

                    // The part up to the highest station is fitted with slopes between
                    // -maxSlopePercent and -minSlopePercent and is stored as spanning StartX to
                    // HighX.
                    if (downSegments.Any())
                    {
                        var optimizedDowns = MultiFit.TraditionalMultifit(-maxSlopePercent, -minSlopePercent, false, ratio, downSegments, cancellationToken);
                        tryAddIntermediate(k, stripPath, stripContext.StartX, stripContext.HighX, optimizedDowns);
                    }

                    // The part from the high station on gets the positive bounds and spans HighX
                    // to EndX.
                    if (upSegments.Any())
                    {
                        var optimizedUps = MultiFit.TraditionalMultifit(minSlopePercent, maxSlopePercent, false, ratio, upSegments, cancellationToken);
                        tryAddIntermediate(k, stripPath, stripContext.HighX, stripContext.EndX, optimizedUps);
                    }
                }
            }

            int nColumns = result.ColumnCount;
            int nRows = result.RowCount;
            double dataNull = result.NullValue;
            double cellHeight = result.CellHeight;

            // These are cell centres: x0 is the first column's centre and ymax the top row's, so
            // row k lies k cell heights below the top.
            double x0 = result.Envelope.X + (result.CellWidth / 2);
            double ymax = result.Envelope.Y + result.Envelope.Height - (cellHeight / 2);

            double[,] grid = result.Grid;

            // A cell farther along the path than 40% of a segment from every fitted range of its
            // strip keeps its value; segmentLength 20 allows 8 units beyond a range's ends.
            var acceptDistanceToStretch = segmentLength * 0.4;


            for (int i = 0; i < nColumns; i++)
            {
                progress.Report((int)(((double)i / nColumns) * 50) + 50);

                double X = x0 + (i * result.CellWidth);

                for (int k = 0; k < nRows; k++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Null cells stay null; only cells with data get a new grade.
                    if (grid[i, k] != dataNull)
                    {
                        double Y = ymax - k * cellHeight;

                        // The code treats the returned Y as the lateral offset from the main path
                        // and X as the distance along it.
                        var pointp = work.GetLineCoordinates(new Point(X, Y));

                        // Rounds to the nearest strip centre: offset 14 with width 10 gives strip
                        // 1. Math.Round sends ties to even by default, so offsets 15 and 25 both
                        // give strip 2.
                        int strip = (int)Math.Round(pointp.Y / stripWidth);

                        if (intermediate.TryGetValue(strip, out var stripResults))
                        {
                            // Every result in a strip was stored with that strip's path, so local
                            // coordinates from the first result apply to all of them.
                            var localCoords = stripResults.First().Path.GetLineCoordinates(new Point(X, Y));
                            (var extremeStretch, var distance) = stripResults.MinItem(s => s.DistanceTo(localCoords.X));

                            // The code takes the stored result with the smallest DistanceTo,
                            // together with that distance; a position inside a range scores 0.
                            if (distance < acceptDistanceToStretch)
                            {
                                // Positions outside the chosen range are handled by the
                                // extrapolation in stripResult.GetElevation.
                                grid[i, k] = extremeStretch.GetElevation(localCoords.X);
                            }
                        }
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// One fitted side of a run: the strip polyline, the range along the path it was fitted
        /// over, and its fitted planes in order.
        /// </summary>
        internal class stripResult
        {
            public List<Point> Path;
            public double XBegin, XEnd;
            public List<StripSegmentParams> Optimized;
            public stripResult(List<Point> path, double xStart, double xEnd, List<StripSegmentParams> optimizedPlanes)
            {
                path.ThrowIfArgNull("path");
                optimizedPlanes.ThrowIfArgNull("optimizedPlanes");
                Path = path;
                XBegin = xStart;
                XEnd = xEnd;
                Optimized = optimizedPlanes;
            }
            /// <summary>
            /// Returns zero inside [XBegin, XEnd] and otherwise the gap to the nearer end; a range
            /// of 10 to 30 gives 5 for x = 35 and 4 for x = 6.
            /// </summary>
            public double DistanceTo(double x)
            {
                if (x < XBegin)
                {
                    return XBegin - x;
                }
                else if (x > XEnd)
                {
                    return x - XEnd;
                }
                return 0;
            }

            /// <summary>
            /// At or before XBegin the first plane is extended. Otherwise the first plane
            /// containing x is used, and the last plane serves positions past every plane's range.
            /// </summary>
            public double GetElevation(double x)
            {
                if (x <= XBegin)
                {
                    return Optimized.First().GetElevation(x);
                }
                return (Optimized.FirstOrDefault(p => p.ContainsX(x)) ?? Optimized.Last()).GetElevation(x);
            }
        }

        /// <summary>
        /// Mutable accumulator for one run of a strip. It holds samples as (distance along path,
        /// lateral offset, z), the run's start and end positions, and the station with the highest
        /// mean elevation.
        /// </summary>
        internal class stripContext
        {
            /// <summary>
            /// Starts at double.MinValue, so the first station with data always becomes the high
            /// point.
            /// </summary>
            public double HighZ = double.MinValue;
            public readonly List<Point3D> Samples = new List<Point3D>();
            public double StartX;
            public double HighX, EndX;
            public bool HasData => Samples.Count > 0;

            /// <summary>
            /// Compares station means, not single cells. The test is strict, so with equal means
            /// the earlier station keeps the high point.
            /// </summary>
            public void TryUpdateHighZ(double x, int zCount, double zSum)
            {
                if (zCount > 0)
                {
                    var mean = zSum / zCount;
                    if (mean > HighZ)
                    {
                        HighZ = mean;
                        HighX = x;
                    }
                }
            }

            /// <summary>
            /// Samples within 0.01 of HighX go into both lists, so the down and up parts share the
            /// high station.
            /// </summary>
            internal (List<Point3D>, List<Point3D>) SplitAtPointsHighPoint(CancellationToken cancellationToken)
            {
                var lows = new List<Point3D>();
                var highs = new List<Point3D>();

                double downMin = double.MaxValue, downMax = double.MinValue, upMin = double.MaxValue, upMax = double.MinValue;

                foreach (var sample in Samples)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    double x = sample.X;
                    if (x <= HighX + 0.01)
                    {
                        lows.Add(sample);
                        if (x < downMin)
                        {
                            downMin = x;
                        }
                        if (x > downMax)
                        {
                            downMax = x;
                        }
                    }
                    if (x >= HighX - 0.01)
                    {
                        highs.Add(sample);
                        if (x < upMin)
                        {
                            upMin = x;
                        }
                        if (x > upMax)
                        {
                            upMax = x;
                        }
                    }
                }

                // An empty side also trips this test, because downMin stays at double.MaxValue; a
                // run that peaks at its first station therefore has no down part.
                if(downMin >= downMax - 0.001)
                {
                    lows.Clear(); // Single point or no data below high.
                }
                // The up side is cleared only when the down side survived, so a run whose samples
                // all share one station keeps its data in highs.
                if (upMin >= upMax - 0.001 && lows.Any())
                {
                    highs.Clear(); // Single point or no data above high.
                }

                return (lows, highs);
            }

            /// <summary>
            /// Down segments span StartX to HighX and up segments HighX to EndX, so together they
            /// cover the whole run.
            /// </summary>
            public (List<StripSegmentParams>, List<StripSegmentParams>) SplitIntoSegments(double segmentLength, double stripWidth, CancellationToken cancellationToken = default)
            {
                (var lows, var highs) = SplitAtPointsHighPoint(cancellationToken);

                var downSegments = PointsToSegments(lows, StartX, HighX, segmentLength, stripWidth);
                var upSegments = PointsToSegments(highs, HighX, EndX, segmentLength, stripWidth);

                return (downSegments, upSegments);
            }
        }

        /// <summary>
        /// Groups X-ordered samples into consecutive stretches of about desiredSegmentLength, each
        /// fitted by a line in X, with boundaries midway between groups. Stations at x = 1 to 10,
        /// length 3, over 0.5 to 10.5 give groups {1,2,3}, {4,5,6}, {7,8,9}, ending at 3.5, 6.5 and
        /// 9.5. The lone station 10 is merged into the last group, which then ends at 10.5.
        /// </summary>
        internal static List<StripSegmentParams> PointsToSegments(List<Point3D> points, double xStart, double xEnd,
            double desiredSegmentLength, double stripWidth)
        {
            var params0 = new List<StripSegmentParams>();
            if (points.Any())
            {
                var begin = xStart;
                var currentEnd = xStart;
                var current = new List<Point3D>();
                var lookAhead = new List<Point3D>();

                Point3D point = points[0];
                int i = 0;
                while (i < points.Count)
                {
                    point = points[i];
                    var x0 = point.X;
                    var x1 = point.X;
                    var deltaX = (x1 - x0);
                    // Always takes the first station and one point of the next, because deltaX
                    // stays under 0.001 until then, and then the rest of that station. Further
                    // stations follow until x reaches begin + desiredSegmentLength, and no station
                    // is split between groups.
                    while (i < points.Count && (deltaX < 0.001 || points[i].X < x1 + 0.001 || points[i].X < begin + desiredSegmentLength))
                    {
                        lookAhead.Add(points[i]);

                        x1 = points[i].X;
                        deltaX = (x1 - x0);
                        ++i;
                    }

                    // The next boundary is the midpoint to the next station; after the last point
                    // it is xEnd, or the last x if that lies beyond it.
                    double nextEnd = i >= points.Count ? Math.Max(xEnd, x1) : (0.5 * (x1 + points[i].X));

                    // A group with only one station can only arise when the points run out. It is
                    // merged into the previous group, whose range is extended to nextEnd.
                    if (current.Any() && lookAhead.Any() && (x1 - x0) < 0.001)
                    {
                        current.AddAll(lookAhead);
                        begin = nextEnd;
                    }
                    else
                    {
                        if (lookAhead.Any())
                        {
                            if (current.Any())
                            {
                                // Emits the previous group over [currentEnd, begin]; begin already
                                // holds that group's end, set when the group was taken.
                                params0.Add(new StripSegmentParams(currentEnd, begin, -0.5 * stripWidth, stripWidth,
                                    new LinearBestFitParams(current, p => p.X), null));
                                current.Clear();
                            }

                            // The swap reuses the emptied list as the next lookahead, so lookAhead
                            // is empty each time the inner loop starts.
                            var swap = lookAhead; lookAhead = current; current = swap;

                            currentEnd = begin;
                            begin = nextEnd;
                        }
                    }
                }

                // Emits the last group, whose end is the final nextEnd.
                if (current.Any())
                {
                    params0.Add(new StripSegmentParams(currentEnd, begin, -0.5 * stripWidth, stripWidth,
                        new LinearBestFitParams(current, p => p.X), null));
                }
            }

            return params0;
        }


        /// <summary>
        /// Given an envelope rect, a start point, and a unit vector direction, return the
        /// distance along that direction beyond which all corners of the rect lie behind.
        /// </summary>
        internal static double distanceToAllOutside(Rect envelope, Point from, Vector direction)
        {
            // Starts at zero, so the result is never negative even when every corner lies behind
            // the start point.
            double distance = 0;

            void test(double x, double y)
            {
                // Projects the corner onto the unit direction from the start point; the largest
                // projection over the four corners is the result.
                double t = direction.X * (x - from.X) + direction.Y * (y - from.Y);
                if (t > distance)
                {
                    distance = t;
                }
            }

            test(envelope.X, envelope.Y);
            test(envelope.X + envelope.Width, envelope.Y);
            test(envelope.X, envelope.Y + envelope.Height);
            test(envelope.X + envelope.Width, envelope.Y + envelope.Height);

            return distance;
        }

        /// <summary>
        /// Sample points on each of the four corners and at quarter intervals along each side of the envelope.
        /// </summary>
        private static IEnumerable<Point> envelopePoints(Rect envelope)
        {
            double x0 = envelope.X;
            double x1 = x0 + envelope.Width;
            double y0 = envelope.Y;
            double y1 = y0 + envelope.Height;

            // Yields sixteen points: the corners first, then the three quarter points on each
            // side.
            yield return new Point(x0, y0); yield return new Point(x0, y1); yield return new Point(x1, y0); yield return new Point(x1, y1);

            yield return new Point(x0, y0 + 0.25 * envelope.Height); 
            yield return new Point(x0, y0 + 0.5 * envelope.Height); 
            yield return new Point(x0, y0 + 0.75 * envelope.Height);

            yield return new Point(x1, y0 + 0.25 * envelope.Height);
            yield return new Point(x1, y0 + 0.5 * envelope.Height);
            yield return new Point(x1, y0 + 0.75 * envelope.Height);

            yield return new Point(x0 + 0.25 * envelope.Width, y0);
            yield return new Point(x0 + 0.5 * envelope.Width, y0);
            yield return new Point(x0 + 0.75 * envelope.Width, y0);

            yield return new Point(x0 + 0.25 * envelope.Width, y1);
            yield return new Point(x0 + 0.5 * envelope.Width, y1);
            yield return new Point(x0 + 0.75 * envelope.Width, y1);
        }

        ///<summary>
        /// A generator collecting sample points in a suitable precision/cost 
        /// tradeoff along the stripPath. These are then used to determine where the ground
        /// is above/below road level, and whether it is practical to cut down. 
        /// Or up.
        ///</summary>
        internal static IEnumerable<stripContext> sampleAlongPath(RasterStoreFast inRaster,
            List<Point> stripPath, Point stepSizes, int nSideStep, double distanceForGap,
            CancellationToken cancellationToken = default)
        {
            double stripLength = stripPath.Length();
            double nullValue = inRaster.NullValue;

            double halfMainStep = 0.5 * stepSizes.X;
            // Stations sit at the middle of each main step (half a step, one and a half steps, and
            // so on), so a run's StartX lies half a step before its first station.
            double x = halfMainStep;

            var currentSet = new stripContext();

            int i = 0;
            var p0 = stripPath[i];
            var p1 = stripPath[i+1];
            double currentLineEnd = (p1 - p0).Length;

            // The value -1 means nothing has been sampled yet; the gap test also requires HasData,
            // so it never closes an empty run.
            double lastAddedSampleAtX = -1;

            var sideDirection = PolyLineUtils.GetUnitSideStep(p0, p1);

            // The 1e-8 tolerance keeps the final station when rounding puts x a hair past the
            // length.
            while (x <= stripLength + 1e-8)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Advances leg by leg until the station lies on the current leg; currentLineEnd is
                // the cumulative length at the leg's end, and the side direction follows that leg.
                while (x > currentLineEnd)
                {
                    p0 = p1;
                    p1 = stripPath[++i + 1];
                    currentLineEnd += (p1 - p0).Length;
                    sideDirection = PolyLineUtils.GetUnitSideStep(p0, p1);
                }

                // A stretch longer than distanceForGap with no valid sample closes the run; EndX
                // is placed half a step past the last sampled station.
                if (x > lastAddedSampleAtX + distanceForGap && currentSet.HasData)
                {
                    currentSet.EndX = lastAddedSampleAtX + halfMainStep;
                    yield return currentSet;
                    currentSet = new stripContext();
                }

                // The fraction is the remaining distance to the leg's end over the leg length,
                // e.g. 0.25 for a station 3 short of the end of a 12-long leg.
                var locationOnPath = PolyLineUtils.Interpolate(p1, p0, (currentLineEnd - x) / (p1 - p0).Length);

                int zCount = 0;
                double zSum = 0;
                void updateTotals(double sideDistance)
                {
                    double z = inRaster.GetRasterValueClosestQuad(locationOnPath + sideDistance * sideDirection);
                    // Null raster values are skipped, so offsets that fall outside the data add
                    // nothing to the run or the station mean.
                    if (z != nullValue)
                    {
                        if (!currentSet.HasData)
                        {
                            currentSet.StartX = x - halfMainStep;
                        }

                        // Samples are stored as (distance along path, lateral offset, z), the
                        // layout that the splitting, PointsToSegments and the fits read.
                        currentSet.Samples.Add(new Point3D(x, sideDistance, z));
                        lastAddedSampleAtX = x;

                        zSum += z;
                        ++zCount;
                    }
                }

                // center first, to provide higher accuracy/validity edge for road midpoint.
                updateTotals(0);

                // Alternating + and - offsets out to nSideStep steps on each side give a station
                // up to 2·nSideStep + 1 samples.
                for (int i1 = 1; i1 <= nSideStep; i1++)
                {
                    updateTotals(i1 * stepSizes.Y);
                    updateTotals(-i1 * stepSizes.Y);
                }

                // The station mean competes for the run's high point only when at least one sample
                // was valid.
                currentSet.TryUpdateHighZ(x, zCount, zSum);

                x += stepSizes.X;
            }

            // The last open run is closed the same way as a gap closes one.
            if (currentSet.HasData)
            {
                currentSet.EndX = lastAddedSampleAtX + halfMainStep;
                yield return currentSet;
            }
        }

        /// <summary>
        /// Solve a strip (or portion of one) by forcing adjacent points to remain within the
        /// specified slope bounds. Adjacent points that form a stretch with a 
        /// slope above or below are slid along the slope line by just the
        /// amount required to preserve the slope bound, with a
        /// weighting determined by the provided ratio. 
        /// </summary>
        public static List<Point> ProcessSolidStrip(List<Point> strip, 
            double ratio, double minSlopePercent, double maxSlopePercent, bool useBasic = true)
        {
            // Note that all the behavior is as if this is much less general than it is. Where it will be used,
            // the points will be more or less uniformly spaced so steps are all the same X.

            double lowerSlopeLimit = -0.01 * minSlopePercent;
            // Both limits are negated fractions: min 2 and max 8 give -0.02 and -0.08, and slopes
            // between -0.08 and -0.02 count as in bounds.
            double upperSlopeLimit = -0.01 * maxSlopePercent;

            // The two weights add to 1; ratio 3 gives fToEnd 0.25 and fToStart 0.75.
            double fToEnd = 1.0 / (1.0 + ratio);
            double fToStart = ratio * fToEnd;

            // One stretch per consecutive pair of points; the Point values are copied into each
            // stretch, so the adjustments below leave strip unchanged.
            var work = new List<stretch>();

            for (int i = 0; i < strip.Count - 1; i++)
            {
                // Arguments bind by position, so each stretch stores -0.01·minSlopePercent as
                // _upperSlopeLimit and -0.01·maxSlopePercent as _lowerSlopeLimit.
                work.Add(new stretch(strip, i, i + 1, lowerSlopeLimit, upperSlopeLimit));
            }

            // Caps the passes, because each pass corrects only the single worst stretch, and a
            // correction can push its neighbours out of bounds.
            int maxIterations = 5 * strip.Count;
            int iterations = 0;
            while (iterations++ < maxIterations)
            {
                int last = work.Count - 1;
                var worst = -1;
                double worstDistance = 0;
                bool fixDown = false;
                // Finds the stretch farthest outside either limit; fixDown marks a slope above
                // lowerSlopeLimit, and false marks one below upperSlopeLimit.
                for (int i = 0; i < work.Count; ++i)
                {
                    var slope = work[i].Slope;
                    if (slope > lowerSlopeLimit)
                    {
                        var distance = slope - lowerSlopeLimit;
                        if (distance > worstDistance)
                        {
                            worstDistance = distance;
                            worst = i;
                            fixDown = true;
                        }
                    }
                    if (slope < upperSlopeLimit)
                    {
                        var distance = upperSlopeLimit - slope;
                        if (distance > worstDistance)
                        {
                            worstDistance = distance;
                            worst = i;
                            fixDown = false;
                        }
                    }
                }

                if (worst < 0) // then no edges are outside.
                {
                    break;
                }

                var wedge = work[worst];
                // Given the stored limits above, this is negative for a slope above
                // -0.01·minSlopePercent and positive for one below -0.01·maxSlopePercent.
                double deltaZ = wedge.ZChangeToFixEnd;

                // Moves the two ends in opposite directions; after weighting, their difference
                // equals deltaZ. For StepX 1, StepY 0 and ratio 3, deltaZ is -0.02, the start
                // moves +0.005 and the end -0.015, leaving the slope exactly -0.02.
                double moveStart = -deltaZ;
                double moveEnd = deltaZ;

                // Halves the correction when both ends already sit off their original heights
                // opposite to this correction, e.g. a too-shallow stretch whose start was lowered
                // and end raised by earlier fixes.
                if ((!fixDown && wedge.Start.Y > strip[wedge.IStart].Y && wedge.End.Y < strip[wedge.IEnd].Y)
                    || (fixDown && wedge.Start.Y < strip[wedge.IStart].Y && wedge.End.Y > strip[wedge.IEnd].Y))
                {
                    moveStart *= 0.5;
                    moveEnd *= 0.5;
                }

                if (fixDown)
                {
                    moveStart *= fToEnd;
                    moveEnd *= fToStart;
                }
                else
                {
                    moveStart *= fToStart;
                    moveEnd *= fToEnd;
                }

                // Moves this stretch's ends and each neighbour's shared end by the same offset, so
                // consecutive stretches stay joined.
                if (useBasic)
                {
                    // Basic: move just neighbors up or down.

                    var startOffset = new Vector(0, moveStart);
                    wedge.Start += startOffset;
                    if (worst > 0)
                    {
                        work[worst - 1].End += startOffset;
                    }

                    var endOffset = new Vector(0, moveEnd);
                    wedge.End += endOffset;
                    if (worst < last)
                    {
                        work[worst + 1].Start += endOffset;
                    }
                }
                else
                {
                    // "Complex": cascade forward or back to either side until noone wants to go.

                    int iStart = worst;
                    double yStartNew = wedge.Start.Y + moveStart;

                    int iEnd = worst;
                    double yEndNew = wedge.End.Y + moveEnd;

                    if (fixDown)
                    {
                        var unset = -moveEnd;
                        var leeway = moveStart;
                        
                        while (true)
                        {
                            var startAbove = iStart > 0 && work[iStart - 1].UpperIfEndAt(yStartNew);
                            var endAbove = iEnd < last && work[iEnd + 1].UpperIfStartAt(yEndNew);

                            bool pickEnd = endAbove && (!startAbove || (startAbove && unset < leeway));

                            if (startAbove && (!endAbove || (endAbove && unset > leeway)))
                            {
                                --iStart;
                                leeway += fToEnd * (yStartNew - work[iStart].End.Y);
                                continue;
                            }

                            if (!pickEnd) { break; }

                            ++iEnd;
                            unset -= fToStart * (yEndNew - work[iEnd].Start.Y);
                        }
                    }


                }

            }

            return stretchesToStrip(strip.Count, work);
        }

        /// <summary>
        /// Rebuilds the list from the first stretch's Start followed by each stretch's points after
        /// its start; with single-step stretches this gives count points.
        /// </summary>
        private static List<Point> stretchesToStrip(int count, List<stretch> work)
        {
            var points = new List<Point>(count);
            points.Add(work[0].Start);
            foreach (var stretch in work)
            {
                points.AddRange(stretch.GetPointsButFirst());
            }

            return points;
        }

        /// <summary>
        /// A span between two strip indices whose end points move vertically during the adjustment;
        /// any interior indices are interpolated by GetPoint.
        /// </summary>
        private class stretch
        {
            private readonly double _upperSlopeLimit;
            private readonly double _lowerSlopeLimit;
            
            public int IStart;
            public int IEnd;

            public Point Start;
            public Point End;
            
            public stretch(List<Point> strip, int ia, int ib, double upperSlopeLimit, double lowerSlopeLimit)
            {
                IStart = ia;
                Start = strip[IStart];
                IEnd = ib;
                End = strip[IEnd];
                _upperSlopeLimit = upperSlopeLimit;
                _lowerSlopeLimit = lowerSlopeLimit;
            }

            /// <summary>
            /// These tests multiply the limit by StepX instead of dividing StepY, which matches the
            /// slope test when StepX is positive.
            /// </summary>
            public bool Downer => StepY <= _lowerSlopeLimit * StepX;
            public bool Upper => StepY >= _upperSlopeLimit * StepX;

            /// <summary>
            /// Tests the slope the stretch would have if only this end moved to yNew, with the
            /// other end fixed.
            /// </summary>
            public bool UpperIfEndAt(double yNew)
            {
                return ((yNew - Start.Y) >= _upperSlopeLimit * StepX);
            }
            public bool UpperIfStartAt(double yNew)
            {
                return ((End.Y - yNew) >= _upperSlopeLimit * StepX);
            }
            /// <summary>
            /// Returns the signed excess of that hypothetical rise over _upperSlopeLimit·StepX; it
            /// is positive when the rise would exceed it.
            /// </summary>
            public double StartDeltaIfEndAt(double yNew)
            {
                return ((yNew - Start.Y) - _upperSlopeLimit * StepX);
            }
            public double EndDeltaIfStartAt(double yNew)
            {
                return ((End.Y - yNew) - _upperSlopeLimit * StepX);
            }

            public double StepX => End.X - Start.X;
            public double StepY => End.Y - Start.Y;
            public bool Stretched => !(IEnd == IStart);
            public double Slope => StepY / StepX;
            public double StartFix => -ZChangeToFixEnd;

            /// <summary>
            /// The change to the end alone that puts the slope on the violated limit: negative
            /// above _upperSlopeLimit, positive below _lowerSlopeLimit, else 0. StepX 2, StepY 0
            /// and _upperSlopeLimit -0.02 give -0.04.
            /// </summary>
            public double ZChangeToFixEnd
            {
                get
                {
                    var upperUndershoot = StepY - _upperSlopeLimit * StepX;
                    if (upperUndershoot > 0)
                    {
                        return -upperUndershoot;
                    }
                    var lowerOvershoot = _lowerSlopeLimit * StepX - StepY;
                    if (lowerOvershoot > 0)
                    {
                        return lowerOvershoot;
                    }
                    return 0;
                }
            }

            /// <summary>
            /// Room before a limit for the intended move. Raising the start or lowering the end
            /// (atStart == upwards) shrinks StepY toward _lowerSlopeLimit·StepX; any other move
            /// raises it toward _upperSlopeLimit·StepX.
            /// </summary>
            public bool HasLeeway(bool atStart, bool upwards, out double leeway)
            {
                if (atStart == upwards)
                {
                    leeway = StepY - _lowerSlopeLimit * StepX;
                }
                else
                {
                    leeway = _upperSlopeLimit * StepX - StepY;
                }
                return leeway > 0;
            }

            /// <summary>
            /// Yields IStart+1 through IEnd, so joining stretches that share endpoints does not
            /// repeat points.
            /// </summary>
            public IEnumerable<Point> GetPointsButFirst()
            {
                for (int i = IStart + 1; i <= IEnd; ++i)
                {
                    yield return GetPoint(i);
                }
            }

            public Point GetPoint(int index)
            {
                if (index == IStart)
                {
                    return Start;
                }
                // A zero-length stretch returns End for every index other than IStart, which
                // avoids dividing by zero.
                if (IEnd == IStart || index == IEnd)
                {
                    return End;
                }

                // Interpolates linearly by index: IStart 2, IEnd 6 and index 3 give f = 0.25, a
                // quarter of the way from Start to End.
                double f = (double)(index - IStart) / (IEnd - IStart);
                return new Point((1-f) * Start.X + f * End.X, (1 - f) * Start.Y + f * End.Y);
            }
        }
    }
}
