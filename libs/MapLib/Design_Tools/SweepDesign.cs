using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// Sweeps lines over a raster: every cell beside a line takes the height of the line there
    /// plus the profile's height at the cell's offset; past the profile's end nodes the batter
    /// runs from the end height, rising (cut batter) towards higher ground or falling (fill
    /// batter) towards lower ground, until it meets the ground, but at least its MinLength.
    /// CutOnly lines only lower cells. Lines are applied in order, each to the result of the ones
    /// before. The raster is changed in place.
    /// </summary>
    public static class SweepDesign
    {
        /// <summary>
        /// Applies one line. With a cut/fill ratio the line is first raised or lowered as a whole
        /// until its cut equals the ratio times its fill less the import (cubic metres; negative
        /// for an export). Returns the volumes (cubic metres) and cell counts of cut and fill.
        /// </summary>
        public static (double cutVolume, double cutPixelCount, double fillVolume, double fillPixelCount) Apply(RasterStoreFast raster, SweepLine line, double? cutFillRatio = null, double? importExport = null, ProgressChangedEventHandler progress = null, CancellationToken cancellationToken = default)
        {
            return Apply(raster, new List<SweepLine> { line }, cutFillRatio, importExport, progress, cancellationToken);
        }

        /// <summary>
        /// Applies the lines; cutBias is the cut/fill ratio and fillBias the import to balance each
        /// line to, as for one line. Returns the totals.
        /// </summary>
        public static (double cutVolume, double cutPixelCount, double fillVolume, double fillPixelCount) Apply(RasterStoreFast raster, IEnumerable<SweepLine> lines, double? cutBias = null, double? fillBias = null, ProgressChangedEventHandler progress = null, CancellationToken cancellationToken = default)
        {
            var results = ApplyWithDetailedStats(raster, lines, cutBias, fillBias, progress, cancellationToken);
            var (cut, cutCount, fill, fillCount) = SweepDesignResult.Merge(results);
            return (cut, cutCount, fill, fillCount);
        }

        /// <summary>
        /// Applies the lines as Apply does and returns one result per line, in order; each line's
        /// ImportExportValues get its cut and fill per stretch one cell long from its start.
        /// </summary>
        public static SweepDesignResult[] ApplyWithDetailedStats(RasterStoreFast raster, IEnumerable<SweepLine> lines, double? compactionRatio = null, double? importExport = null, ProgressChangedEventHandler progress = null, CancellationToken cancellationToken = default)
        {
            var lineList = lines.ToList();
            var results = new SweepDesignResult[lineList.Count];
            for (int i = 0; i < lineList.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Invoke(null, new ProgressChangedEventArgs(100 * i / Math.Max(1, lineList.Count), null));
                results[i] = applyLine(raster, lineList[i], compactionRatio, importExport ?? 0, cancellationToken);
            }
            progress?.Invoke(null, new ProgressChangedEventArgs(100, null));
            return results;
        }

        private static SweepDesignResult applyLine(RasterStoreFast raster, SweepLine line, double? cutFillRatio, double import, CancellationToken cancellationToken)
        {
            var result = new SweepDesignResult();
            var geometry = SweepGeometry.Create(line);
            if (geometry == null || raster.GetGrid() == null)
            {
                line.ImportExportValues = new CutFill[0];
                return result;
            }

            double shift = 0;
            if (cutFillRatio != null)
                shift = balancingShift(raster, line, geometry, cutFillRatio.Value, import, cancellationToken);

            var changes = designCells(raster, line, geometry, shift, cancellationToken);
            double cellArea = raster.CellArea;
            int segments = Math.Max(1, (int)Math.Ceiling(geometry.Length / raster.CellWidth));
            var perSegment = new CutFill[segments];
            var grid = raster.Grid;
            foreach (var (x, y, station, design) in changes)
            {
                double before = grid[x, y];
                double change = design - before;
                if (change == 0)
                    continue;
                int segment = Math.Max(0, Math.Min(segments - 1, (int)(station / raster.CellWidth)));
                if (change < 0)
                {
                    result.cutPixelCount++;
                    result.cutVolumeM3 -= change * cellArea;
                    perSegment[segment].Cut -= change * cellArea;
                }
                else
                {
                    result.fillPixelCount++;
                    result.fillVolumeM3 += change * cellArea;
                    perSegment[segment].Fill += change * cellArea;
                }
                grid[x, y] = design;
            }
            raster.Grid = grid;
            line.ImportExportValues = perSegment;
            return result;
        }

        /// <summary>
        /// The shift of the line for which its cut = ratio · (fill − import), by bisection.
        /// </summary>
        private static double balancingShift(RasterStoreFast raster, SweepLine line, SweepGeometry geometry, double ratio, double import, CancellationToken cancellationToken)
        {
            var statistics = raster.ZStatistics;
            var (low, high) = geometry.HeightRange();
            double span = Math.Max(1, Math.Max(statistics.Maximum, high) - Math.Min(statistics.Minimum, low)) + 1;
            double below = -span, above = span;
            double cellArea = raster.CellArea;
            for (int i = 0; i < 40 && above - below > 1e-4; i++)
            {
                double shift = (below + above) / 2;
                double cut = 0, fill = 0;
                var grid = raster.Grid;
                foreach (var (x, y, _, design) in designCells(raster, line, geometry, shift, cancellationToken))
                {
                    double change = design - grid[x, y];
                    if (change < 0) cut -= change * cellArea; else fill += change * cellArea;
                }
                // Raising the line lowers the cut and adds fill.
                if (cut - ratio * (fill - import) > 0)
                    below = shift;
                else
                    above = shift;
            }
            return (below + above) / 2;
        }

        /// <summary>
        /// The design height of every non-null cell the line reaches, with its distance along the line.
        /// </summary>
        private static List<(int x, int y, double station, double design)> designCells(RasterStoreFast raster, SweepLine line, SweepGeometry geometry, double shift, CancellationToken cancellationToken)
        {
            var grid = raster.Grid;
            double nullValue = raster.NullValue;
            var envelope = raster.Envelope;
            var statistics = raster.ZStatistics;
            var (profileReach, minLength) = geometry.Reach();
            var (lowest, highest) = geometry.HeightRange();
            double drop = Math.Max(statistics.Maximum, highest) - Math.Min(statistics.Minimum, lowest) + Math.Abs(shift);
            double angle = Math.Max(1e-3, geometry.MinimumBatterAngle()) * Math.PI / 180;
            double diagonal = Math.Sqrt(envelope.Width * envelope.Width + envelope.Height * envelope.Height);
            double reach = profileReach + Math.Min(diagonal, Math.Max(Math.Min(minLength, diagonal), drop / Math.Tan(angle))) + raster.CellWidth;

            var line2D = geometry.Line.ToList();
            double north = envelope.Y + envelope.Height;
            int x0 = Math.Max(0, (int)Math.Floor((line2D.Min(p => p.X) - reach - envelope.X) / raster.CellWidth));
            int x1 = Math.Min(raster.ColumnCount - 1, (int)Math.Floor((line2D.Max(p => p.X) + reach - envelope.X) / raster.CellWidth));
            int y0 = Math.Max(0, (int)Math.Floor((north - line2D.Max(p => p.Y) - reach) / raster.CellHeight));
            int y1 = Math.Min(raster.RowCount - 1, (int)Math.Floor((north - line2D.Min(p => p.Y) + reach) / raster.CellHeight));

            var cells = new List<(int, int, double, double)>();
            for (int x = x0; x <= x1; x++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int y = y0; y <= y1; y++)
                {
                    double ground = grid[x, y];
                    if (ground == nullValue)
                        continue;
                    var place = geometry.Locate(raster.GridPoint2UTM(x, y));
                    if (place.outside)
                        continue;
                    double? design = designHeight(geometry, place.station, place.offset, place.lineHeight + shift, ground);
                    if (design == null)
                        continue;
                    double value = line.Priority == SweepLine.SweepLineType.CutOnly ? Math.Min(ground, design.Value) : design.Value;
                    cells.Add((x, y, place.station, value));
                }
            }
            return cells;
        }

        private static double? designHeight(SweepGeometry geometry, double station, double offset, double lineHeight, double ground)
        {
            var (left, right) = geometry.Extent(station);
            if (offset >= left && offset <= right)
                return lineHeight + geometry.ProfileHeight(station, offset);

            bool isLeft = offset < left;
            double edge = isLeft ? left : right;
            double edgeHeight = lineHeight + geometry.ProfileHeight(station, edge);
            double distance = Math.Abs(offset - edge);
            var batter = geometry.Batter(station, isLeft);
            bool cutting = ground > edgeHeight;
            double slope = Math.Tan(Math.Abs(cutting ? batter.Cut : batter.Fill) * Math.PI / 180);
            double design = cutting ? edgeHeight + distance * slope : edgeHeight - distance * slope;
            if (distance <= batter.MinLength)
                return design;
            // Past its minimum length the batter stops where it meets the ground.
            if (cutting ? design >= ground : design <= ground)
                return null;
            return design;
        }
    }
}
