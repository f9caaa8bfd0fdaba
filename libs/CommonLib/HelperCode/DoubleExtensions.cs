using System;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Rounding of numbers to a step.
    /// </summary>
    public static class DoubleExtensions
    {
        /// <summary>
        /// Rounds to the nearest whole multiple of the step, halves away from zero, e.g. 300 to the
        /// nearest 256 gives 256 and 400 gives 512.
        /// </summary>
        public static int RoundToNearest(this double value, int step)
        {
            return (int)(Math.Round(value / step, MidpointRounding.AwayFromZero) * step);
        }

        /// <summary>
        /// Rounds to the nearest multiple of the step, halves away from zero, e.g. 1.3 to the
        /// nearest 0.5 gives 1.5.
        /// </summary>
        public static double RoundToNearest(this double value, double step)
        {
            return Math.Round(value / step, MidpointRounding.AwayFromZero) * step;
        }
    }
}
