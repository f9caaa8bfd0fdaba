using CommonLib.HelperCode;

namespace ControlOverlays.ContoursTool.ContourModels
{
    /// <summary>
    /// The texts of the contour statistics window and how they are written.
    /// </summary>
    public class ContoursStats : NotifyPropertyChanged
    {
        private string _controlPointText;
        private string _interpolatedPointText;
        private string _cutFillText;
        private string _waterText;
        private string _sectionShapesText;
        private bool _showUnits = true;
        private bool _useTabDelimiter;
        private bool _includeHydraulics = true;
        private double _compactionRatio = 1;
        private double _sampleDistance = 10;

        /// <summary>
        /// The points of the contours as traced.
        /// </summary>
        public string ControlPointText
        {
            get => _controlPointText;
            set => setValue(ref _controlPointText, value);
        }

        /// <summary>
        /// The contours' points every SampleDistance.
        /// </summary>
        public string InterpolatedPointText
        {
            get => _interpolatedPointText;
            set => setValue(ref _interpolatedPointText, value);
        }

        public string CutFillText
        {
            get => _cutFillText;
            set => setValue(ref _cutFillText, value);
        }

        public string WaterText
        {
            get => _waterText;
            set => setValue(ref _waterText, value);
        }

        public string SectionShapesText
        {
            get => _sectionShapesText;
            set => setValue(ref _sectionShapesText, value);
        }

        public bool ShowUnits
        {
            get => _showUnits;
            set => setValue(ref _showUnits, value);
        }

        /// <summary>
        /// Tabs between the values instead of commas.
        /// </summary>
        public bool UseTabDelimiter
        {
            get => _useTabDelimiter;
            set => setValue(ref _useTabDelimiter, value);
        }

        public bool IncludeHydraulics
        {
            get => _includeHydraulics;
            set => setValue(ref _includeHydraulics, value);
        }

        public double CompactionRatio
        {
            get => _compactionRatio;
            set => setValue(ref _compactionRatio, value);
        }

        /// <summary>
        /// The spacing (metres) of the interpolated points.
        /// </summary>
        public double SampleDistance
        {
            get => _sampleDistance;
            set => setValue(ref _sampleDistance, value);
        }
    }
}
