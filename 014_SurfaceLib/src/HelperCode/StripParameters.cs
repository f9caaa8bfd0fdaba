using System.Collections;
using CommonLib.HelperCode;

namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// The settings of a multi-fit: strips along SlopeDirection (compass degrees), fitted in
    /// sections with grades (percent, falling positive) between SlopeMinimum and SlopeMaximum.
    /// </summary>
    public class StripParameters
    {
        /// <summary>
        /// Cells to fit, row-major; null for all.
        /// </summary>
        public BitArray SelectionBitArray { get; set; }

        public double SlopeDirection { get; set; }

        public double StripWidth { get; set; }

        public DirectionalBestFitMethods DirectionalBestFitMethod { get; set; }

        public double SlopeMinimum { get; set; }

        public double SlopeMaximum { get; set; }

        public double SectionLength { get; set; }

        public bool CalculateOnlyCutsForMinMaxSlope { get; set; }

        public bool CalculateStripCrossSlopeFits { get; set; }

        public double CutFillRatio { get; set; }

        public double TargetCutFillRatio { get; set; }

        public LockableEnum StartElevationConstraint { get; set; }

        public LockableEnum EndElevationConstraint { get; set; }
    }
}
