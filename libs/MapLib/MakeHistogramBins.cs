using System;
using System.Collections.ObjectModel;
using CommonLib.HelperCode;

namespace MapLib
{
    /// <summary>
    /// Histograms of raster values.
    /// </summary>
    public static class MakeHistogramBins
    {
        /// <summary>
        /// numBins bins of equal width from the raster's lowest to its highest non-null value, each
        /// with the count of cells in it (the highest value counts in the last bin). A raster whose
        /// values are all the same gives one bin; one without values gives none.
        /// </summary>
        public static ObservableCollection<HistogramBin> MakeBins(RasterStore raster, int numBins = 100)
        {
            var bins = new ObservableCollection<HistogramBin>();
            var grid = raster?.GetGrid();
            var statistics = raster?.ZStatistics;
            if (grid == null || statistics == null || statistics.Count == 0 || numBins < 1)
            {
                return bins;
            }

            var minimum = statistics.Minimum;
            var range = statistics.Range;
            if (!(range > 0))
            {
                numBins = 1;
            }
            var width = range > 0 ? range / numBins : 0;
            var counts = new int[numBins];
            foreach (var z in grid)
            {
                if (z == raster.NullValue || double.IsNaN(z))
                {
                    continue;
                }
                var bin = width > 0 ? (int)((z - minimum) / width) : 0;
                counts[Math.Max(0, Math.Min(numBins - 1, bin))]++;
            }

            for (var i = 0; i < numBins; i++)
            {
                bins.Add(new HistogramBin { Value = minimum + (i + 0.5) * width, Count = counts[i] });
            }
            return bins;
        }
    }
}
