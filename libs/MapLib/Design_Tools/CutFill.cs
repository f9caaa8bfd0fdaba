using System;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// Cut and fill volumes (cubic metres, both positive).
    /// </summary>
    public struct CutFill
    {
        public double Cut { get; set; }

        public double Fill { get; set; }

        /// <summary>
        /// The fill not met by the cut: positive where earth must be brought in.
        /// </summary>
        public double Total => Fill - Cut;

        /// <summary>
        /// Total with the cut shrunk by the compaction (cut/fill) ratio.
        /// </summary>
        public double TotalWithCompaction(double compactionRatio)
        {
            return Fill - Cut / compactionRatio;
        }

        /// <summary>
        /// The sum over the values between two fractional indices (value i covers [i, i + 1)),
        /// parts of values counted in proportion.
        /// </summary>
        public static CutFill Interpolate(CutFill[] values, double from, double to)
        {
            var result = new CutFill();
            if (values == null || values.Length == 0)
                return result;
            if (to < from)
                (from, to) = (to, from);
            from = Math.Max(0, from);
            to = Math.Min(values.Length, to);
            for (int i = (int)Math.Floor(from); i < values.Length && i < to; i++)
            {
                double share = Math.Min(to, i + 1) - Math.Max(from, i);
                if (share <= 0)
                    continue;
                result.Cut += values[i].Cut * share;
                result.Fill += values[i].Fill * share;
            }
            return result;
        }
    }
}
