using System;

namespace CommonLib.MathUtils
{
    public static class StatsHelpers
    {
        /// <summary>
        /// A round step (1, 2, 2.5 or 5 times a power of ten) so that steps of it cover range:
        /// the smallest such step not below range / steps. E.g. a range of 7 in 9 steps gives 1.
        /// </summary>
        public static double CalculateStepSize(double range, int steps)
        {
            if (steps <= 0)
                throw new ArgumentOutOfRangeException(nameof(steps));
            double raw = Math.Abs(range) / steps;
            if (raw == 0 || double.IsNaN(raw) || double.IsInfinity(raw))
                return raw;

            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            foreach (double factor in new[] { 1.0, 2.0, 2.5, 5.0, 10.0 })
            {
                double step = factor * magnitude;
                // A little tolerance keeps a raw step of exactly 0.3 from becoming 0.5 through rounding.
                if (step >= raw * (1 - 1e-9))
                    return step;
            }
            return 10 * magnitude;
        }
    }
}
