using System;

namespace MapLib
{
    /// <summary>
    /// Statistics of the cells of a grid that are not null.
    /// </summary>
    public class DataStatistics
    {
        public DataStatistics()
        {
        }

        /// <summary>
        /// With no non-null cell, Count is 0 and the other values are NaN.
        /// </summary>
        public DataStatistics(double[,] grid, double nullValue)
        {
            double min = double.MaxValue, max = double.MinValue, sum = 0, sumSquares = 0;
            int count = 0;
            if (grid != null)
            {
                foreach (var value in grid)
                {
                    if (value == nullValue || double.IsNaN(value))
                        continue;
                    count++;
                    sum += value;
                    sumSquares += value * value;
                    if (value < min)
                        min = value;
                    if (value > max)
                        max = value;
                }
            }

            Count = count;
            if (count == 0)
            {
                Minimum = Maximum = Mean = StandardDeviation = double.NaN;
                return;
            }
            Minimum = min;
            Maximum = max;
            Mean = sum / count;
            // Population deviation; rounding can leave a tiny negative variance for equal values.
            StandardDeviation = Math.Sqrt(Math.Max(0, sumSquares / count - Mean * Mean));
        }

        public double Minimum { get; set; }

        public double Maximum { get; set; }

        public double Range => Maximum - Minimum;

        public double Mean { get; set; }

        public double StandardDeviation { get; set; }

        public int Count { get; set; }
    }
}
