using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using CommonLib.HelperCode;
using MapLib;

namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// Strips of best fit: the surface is cut into strips of a given width running along a
    /// compass direction; each strip is fitted in sections by lines along it, which the multi-fit
    /// joins and holds within the grade range (percent, falling towards the direction positive).
    /// The grid is indexed [column, row], row 0 at the north edge of the envelope.
    /// </summary>
    public class ElevationGridToDirectionalStripsOfBestFit
    {
        private ElevationGridToDirectionalStripsOfBestFit(double[,] grid)
        {
            DirectionalStripsOfBestFitGrid = grid;
        }

        /// <summary>
        /// The fitted surface; cells of strips that could not be fitted within the limits are null.
        /// </summary>
        public double[,] DirectionalStripsOfBestFitGrid { get; }

        /// <summary>
        /// AutoOptimized keeps each section's own line; UseValue gives every section the grade
        /// forcedSlopePercent; UserBound and Stepped join the sections with grades held between
        /// minSlopePercent and maxSlopePercent (MultiFit). A locked end is pinned to the ground
        /// fit's height there. constraintEnforced tells whether a strip could not be held within
        /// the limits, and fractionStripsComplete the share of strips that could.
        /// </summary>
        public static ElevationGridToDirectionalStripsOfBestFit CreateDirectionalStripsOfBestFit(double[,] grid, Rect envelope, double nullValue, double pixelSize,
            double directionDegrees, double stripWidth, DirectionalBestFitMethods bestFitMethod,
            out bool constraintEnforced, out double fractionStripsComplete,
            double forcedSlopePercent, double minSlopePercent, double maxSlopePercent, double sectionLength,
            bool calculateOnlyCuts, bool calculateStripCrossSlopeFits, double targetCutFillRatio,
            LockableEnum startElevationConstraint, LockableEnum endElevationConstraint,
            ProgressChangedEventHandler progress = null, CancellationToken cancellationToken = default)
        {
            int columns = grid.GetLength(0), rows = grid.GetLength(1);
            double bearing = directionDegrees * Math.PI / 180;
            double sin = Math.Sin(bearing), cos = Math.Cos(bearing);
            double centreX = envelope.X + envelope.Width / 2, centreY = envelope.Y + envelope.Height / 2;
            double north = envelope.Y + envelope.Height;
            double width = stripWidth > 0 ? stripWidth : pixelSize;

            var strips = new Dictionary<long, List<(int x, int y, double u, double v, double z)>>();
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    if (grid[x, y] == nullValue)
                        continue;
                    double dx = envelope.X + (x + 0.5) * pixelSize - centreX;
                    double dy = north - (y + 0.5) * pixelSize - centreY;
                    double u = dx * sin + dy * cos, v = dx * cos - dy * sin;
                    long key = (long)Math.Floor(v / width);
                    if (!strips.TryGetValue(key, out var cells))
                        strips[key] = cells = new List<(int, int, double, double, double)>();
                    cells.Add((x, y, u, v, grid[x, y]));
                }
            }

            var result = GridHelpers.InitializeGridWithValue(columns, rows, nullValue);
            int done = 0, complete = 0;
            foreach (var cells in strips.Values)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Invoke(null, new ProgressChangedEventArgs(100 * done++ / strips.Count, null));

                var planes = fitStrip(cells, bestFitMethod, forcedSlopePercent, minSlopePercent, maxSlopePercent, sectionLength,
                    calculateOnlyCuts, calculateStripCrossSlopeFits, targetCutFillRatio, startElevationConstraint, endElevationConstraint, cancellationToken);
                if (planes == null)
                    continue;
                complete++;
                foreach (var cell in cells)
                    result[cell.x, cell.y] = MultiFit.GetElevationFromPlanes(planes, cell.u, calculateStripCrossSlopeFits ? cell.v : double.NaN);
            }
            progress?.Invoke(null, new ProgressChangedEventArgs(100, null));

            fractionStripsComplete = strips.Count == 0 ? 1 : (double)complete / strips.Count;
            constraintEnforced = complete < strips.Count;
            return new ElevationGridToDirectionalStripsOfBestFit(result);
        }

        /// <summary>
        /// The design lines of one strip, or null when they break the grade range.
        /// </summary>
        private static List<StripSegmentParams> fitStrip(List<(int x, int y, double u, double v, double z)> cells,
            DirectionalBestFitMethods method, double forcedSlopePercent, double minSlopePercent, double maxSlopePercent, double sectionLength,
            bool calculateOnlyCuts, bool crossSlopeFits, double targetCutFillRatio,
            LockableEnum startConstraint, LockableEnum endConstraint, CancellationToken cancellationToken)
        {
            if (minSlopePercent > maxSlopePercent)
                return null;
            double start = cells.Min(c => c.u), end = cells.Max(c => c.u);
            double length = sectionLength > 0 ? sectionLength : Math.Max(end - start, 1e-9);

            var ground = new List<StripSegmentParams>();
            foreach (var section in cells.GroupBy(c => Math.Min((long)Math.Floor((c.u - start) / length), (long)Math.Floor((end - start) / length))).OrderBy(g => g.Key))
            {
                double min = start + section.Key * length;
                double max = Math.Min(min + length, end);
                if (max <= min)
                    max = min + length;
                var primary = fitLine(section.Select(c => (c.u, c.z)));
                LinearBestFitParams secondary = null;
                if (crossSlopeFits)
                    secondary = fitLine(section.Select(c => (c.v, c.z - primary.GetY(c.u))));
                ground.Add(new StripSegmentParams(min, max, 0, 0, primary, secondary));
            }

            List<StripSegmentParams> design;
            switch (method)
            {
                case DirectionalBestFitMethods.AutoOptimized:
                    design = ground;
                    break;
                case DirectionalBestFitMethods.UseValue:
                    // One line at the given grade through the strip's mean height.
                    double slope = -forcedSlopePercent / 100;
                    double meanU = cells.Average(c => c.u), meanZ = cells.Average(c => c.z);
                    design = ground.Select(g => new StripSegmentParams(g, slope, meanZ - slope * meanU)).ToList();
                    break;
                default:
                    design = MultiFit.TraditionalMultifit(minSlopePercent, maxSlopePercent, calculateOnlyCuts, targetCutFillRatio, ground, cancellationToken);
                    const double tolerance = 1e-6;
                    if (design.Any(d => double.IsNaN(d.PrimaryFitParams.Slope)
                            || -100 * d.PrimaryFitParams.Slope < minSlopePercent - tolerance
                            || -100 * d.PrimaryFitParams.Slope > maxSlopePercent + tolerance))
                        return null;
                    break;
            }

            // Pinned ends: with both ends locked the design is tilted about its start, with one end
            // locked it is shifted, so that end meets the ground fit.
            bool startLocked = startConstraint == LockableEnum.Locked, endLocked = endConstraint == LockableEnum.Locked;
            if (startLocked || endLocked)
            {
                double startShift = ground[0].StartValue() - design[0].StartValue();
                double endShift = ground[ground.Count - 1].EndValue() - design[design.Count - 1].EndValue();
                double span = design[design.Count - 1].Maximum - design[0].Minimum;
                double tilt = startLocked && endLocked && span > 0 ? (endShift - startShift) / span : 0;
                double shift = startLocked ? startShift : endShift;
                double from = startLocked ? design[0].Minimum : design[design.Count - 1].Maximum;
                design = design.Select(d => new StripSegmentParams(d, d.PrimaryFitParams.Slope + tilt,
                    d.PrimaryFitParams.Intercept + shift - tilt * from)).ToList();
            }
            return design;
        }

        private static LinearBestFitParams fitLine(IEnumerable<(double x, double z)> points)
        {
            double n = 0, sx = 0, sz = 0;
            var list = points.ToList();
            foreach (var (x, z) in list) { n++; sx += x; sz += z; }
            double mx = sx / n, mz = sz / n, sxx = 0, sxz = 0;
            foreach (var (x, z) in list) { sxx += (x - mx) * (x - mx); sxz += (x - mx) * (z - mz); }
            double slope = sxx > 1e-12 ? sxz / sxx : 0;
            return new LinearBestFitParams(slope, mz - slope * mx, mx);
        }
    }
}
