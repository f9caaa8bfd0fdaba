namespace CommonLib.HelperCode
{
    /// <summary>
    /// One bar of a histogram: the value at the middle of its range and how many values fell in it.
    /// </summary>
    public class HistogramBin
    {
        public double Value { get; set; }

        public int Count { get; set; }
    }
}
