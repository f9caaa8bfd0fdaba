using System.Collections.Generic;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// What sweeping one line did to a raster: cells lowered (cut) and raised (fill), and the
    /// volumes in cubic metres.
    /// </summary>
    public class SweepDesignResult
    {
        public int cutPixelCount;
        public int fillPixelCount;
        public double cutVolumeM3;
        public double fillVolumeM3;

        /// <summary>
        /// The totals of several results: (cut volume, cut cells, fill volume, fill cells).
        /// </summary>
        public static (double cutVolumeM3, int cutPixelCount, double fillVolumeM3, int fillPixelCount) Merge(IEnumerable<SweepDesignResult> results)
        {
            double cut = 0, fill = 0;
            int cutCount = 0, fillCount = 0;
            foreach (var result in results)
            {
                if (result == null)
                    continue;
                cut += result.cutVolumeM3;
                fill += result.fillVolumeM3;
                cutCount += result.cutPixelCount;
                fillCount += result.fillPixelCount;
            }
            return (cut, cutCount, fill, fillCount);
        }
    }
}
