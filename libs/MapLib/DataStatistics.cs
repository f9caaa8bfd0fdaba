using System;
using System.Collections.Generic;
using System.Linq;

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

        /// <summary>
        /// Statistics of the values that are numbers (NaN is left out).
        /// </summary>
        public DataStatistics(IEnumerable<double> values)
            : this(toGrid(values), double.NaN)
        {
        }

        private static double[,] toGrid(IEnumerable<double> values)
        {
            var list = values?.ToList() ?? new List<double>();
            var grid = new double[list.Count, 1];
            for (int i = 0; i < list.Count; i++)
                grid[i, 0] = list[i];
            return grid;
        }

        /// <summary>
        /// Makes these the statistics of this set of values and the other's together; an empty
        /// set (Count 0) takes the other's as they are.
        /// </summary>
        public void MergeWith(DataStatistics other)
        {
            if (other == null || other.Count == 0)
                return;
            if (Count == 0)
            {
                Minimum = other.Minimum;
                Maximum = other.Maximum;
                Mean = other.Mean;
                StandardDeviation = other.StandardDeviation;
                Count = other.Count;
                return;
            }
            double count = Count + other.Count;
            double mean = (Mean * Count + other.Mean * other.Count) / count;
            // Pooled population variance: each part's spread plus its mean's distance from the whole mean.
            double variance = (Count * (StandardDeviation * StandardDeviation + (Mean - mean) * (Mean - mean))
                + other.Count * (other.StandardDeviation * other.StandardDeviation + (other.Mean - mean) * (other.Mean - mean))) / count;
            Minimum = Math.Min(Minimum, other.Minimum);
            Maximum = Math.Max(Maximum, other.Maximum);
            Mean = mean;
            StandardDeviation = Math.Sqrt(Math.Max(0, variance));
            Count = (int)count;
        }

        public double Minimum { get; set; }

        public double Maximum { get; set; }

        public double Range => Maximum - Minimum;

        public double Mean { get; set; }

        public double StandardDeviation { get; set; }

        public int Count { get; set; }
    }
}
