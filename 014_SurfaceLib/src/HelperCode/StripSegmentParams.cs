namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// One segment of a strip, from Minimum to Maximum along the strip. The primary line gives
    /// the height along the strip; the optional secondary line gives the change across it.
    /// </summary>
    public class StripSegmentParams
    {
        /// <summary>
        /// The strip's side offset and width are not needed by the height calculation.
        /// </summary>
        public StripSegmentParams(double minimum, double maximum, double sideMinimum, double width, LinearBestFitParams primaryFitParams, LinearBestFitParams secondaryFitParams)
        {
            Minimum = minimum;
            Maximum = maximum;
            PrimaryFitParams = primaryFitParams;
            SecondaryFitParams = secondaryFitParams;
        }

        /// <summary>
        /// The same segment with a new primary line of the given slope and intercept; the mean x of
        /// the old line and the secondary line are kept.
        /// </summary>
        public StripSegmentParams(StripSegmentParams segment, double slope, double intercept)
        {
            Minimum = segment.Minimum;
            Maximum = segment.Maximum;
            PrimaryFitParams = new LinearBestFitParams(slope, intercept, segment.PrimaryFitParams.MeanX);
            SecondaryFitParams = segment.SecondaryFitParams;
        }

        public double Minimum { get; }

        public double Maximum { get; }

        public double Middle => 0.5 * (Minimum + Maximum);

        public LinearBestFitParams PrimaryFitParams { get; set; }

        public LinearBestFitParams SecondaryFitParams { get; set; }

        public double StartValue()
        {
            return PrimaryFitParams.GetY(Minimum);
        }

        public double EndValue()
        {
            return PrimaryFitParams.GetY(Maximum);
        }

        public bool ContainsX(double x)
        {
            return x >= Minimum && x <= Maximum;
        }

        /// <summary>
        /// Height at a distance along the strip; with a sideways offset and a secondary line, the
        /// cross slope is added from the secondary line's mean offset.
        /// </summary>
        public double GetElevation(double distance, double sideways = double.NaN)
        {
            double elevation = PrimaryFitParams.GetY(distance);
            if (!double.IsNaN(sideways) && SecondaryFitParams != null)
            {
                elevation += SecondaryFitParams.Slope * (sideways - SecondaryFitParams.MeanX);
            }
            return elevation;
        }
    }
}
