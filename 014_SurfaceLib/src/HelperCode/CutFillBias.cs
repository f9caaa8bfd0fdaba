using System;

namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// Balances a design surface against the original by a vertical shift.
    /// </summary>
    public static class CutFillBias
    {
        /// <summary>
        /// Shifts the design grid vertically until its fill, less its cut divided by the compaction
        /// ratio, equals the import volume (cubic metres; negative for an export). The shift is
        /// found to within the tolerance (metres). Cells that are null in either grid keep the
        /// design's value.
        /// </summary>
        public static void CalculateCutBiasJJ(double[,] originalGrid, double[,] designGrid, double nullValue, double compactionRatio, double importVolume, double pixelSize, double tolerance, out double[,] result)
        {
            var cellArea = pixelSize * pixelSize;
            var low = double.MaxValue;
            var high = double.MinValue;
            for (int col = 0; col < designGrid.GetLength(0); col++)
            {
                for (int row = 0; row < designGrid.GetLength(1); row++)
                {
                    if (originalGrid[col, row] == nullValue || designGrid[col, row] == nullValue) continue;
                    var difference = originalGrid[col, row] - designGrid[col, row];
                    low = Math.Min(low, difference);
                    high = Math.Max(high, difference);
                }
            }

            result = designGrid.Clone() as double[,];
            if (low > high) return;

            // The balance grows with the shift; past the deepest cut everything is fill, below the
            // highest fill everything is cut, so the import volume spread over the area bounds it.
            var cellCount = 0;
            foreach (var value in designGrid) if (value != nullValue) cellCount++;
            var spread = Math.Abs(importVolume) / cellArea / Math.Max(1, cellCount) * Math.Max(1, compactionRatio);
            low -= spread + 1;
            high += spread + 1;
            while (high - low > tolerance)
            {
                var shift = (low + high) / 2;
                if (balance(originalGrid, designGrid, nullValue, compactionRatio, cellArea, shift) < importVolume)
                    low = shift;
                else
                    high = shift;
            }

            var bias = (low + high) / 2;
            for (int col = 0; col < result.GetLength(0); col++)
            {
                for (int row = 0; row < result.GetLength(1); row++)
                {
                    if (originalGrid[col, row] != nullValue && designGrid[col, row] != nullValue)
                        result[col, row] = designGrid[col, row] + bias;
                }
            }
        }

        /// <summary>
        /// Finds the vertical shift (bias) of a design for which cut = targetCutFillRatio · (fill −
        /// volumeToIgnore), by Newton steps on the volumes and areas the evaluation gives for a
        /// shift (raising the design by one unit takes one unit of volume per cut cell off the cut
        /// and adds one per fill cell to the fill). Volumes are in cell units. Stops when the
        /// balance is within tolerance; exceededIterations tells whether it stopped after the
        /// iteration limit instead. The evaluation is called last with the returned shift. Returns
        /// the shift and the cut/fill ratio reached, cut / (fill − volumeToIgnore).
        /// </summary>
        public static (double bias, double cutFillRatio) EstimateVerticalShiftForVolumes(double volumeToIgnore, double targetCutFillRatio,
            Func<double, (double cutVolume, double cutArea, double fillVolume, double fillArea)> evaluate, double tolerance, out bool exceededIterations)
        {
            const int maximumIterations = 50;
            double bias = 0;
            var result = evaluate(bias);
            exceededIterations = true;
            for (int i = 0; i < maximumIterations; i++)
            {
                double imbalance = result.cutVolume - targetCutFillRatio * (result.fillVolume - volumeToIgnore);
                if (Math.Abs(imbalance) <= tolerance)
                {
                    exceededIterations = false;
                    break;
                }
                double slope = -result.cutArea - targetCutFillRatio * result.fillArea;
                // With no changed cell the balance does not move with the shift; step by one unit
                // towards it instead.
                bias += slope != 0 ? -imbalance / slope : Math.Sign(imbalance);
                result = evaluate(bias);
            }
            return (bias, result.cutVolume / (result.fillVolume - volumeToIgnore));
        }

        private static double balance(double[,] originalGrid, double[,] designGrid, double nullValue, double compactionRatio, double cellArea, double shift)
        {
            double fill = 0, cut = 0;
            for (int col = 0; col < designGrid.GetLength(0); col++)
            {
                for (int row = 0; row < designGrid.GetLength(1); row++)
                {
                    if (originalGrid[col, row] == nullValue || designGrid[col, row] == nullValue) continue;
                    var depth = designGrid[col, row] + shift - originalGrid[col, row];
                    if (depth > 0) fill += depth; else cut -= depth;
                }
            }
            return (fill - cut / compactionRatio) * cellArea;
        }
    }
}
