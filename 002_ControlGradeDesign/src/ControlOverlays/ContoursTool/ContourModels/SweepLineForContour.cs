using MapLib.Design_Tools;

namespace ControlOverlays.ContoursTool.ContourModels
{
    /// <summary>
    /// The sweep line of a contour bank: the contour's path with the bank's cross-sections.
    /// </summary>
    public class SweepLineForContour : SweepLine
    {
        private double? _maxDistance;

        public SweepLineForContour()
            : base(null, false)
        {
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(CutVolumeM3) || e.PropertyName == nameof(FillVolumeM3))
                    onPropertyChanged(nameof(RatioDisplay));
            };
        }

        /// <summary>
        /// How far (metres) dirt may be carried along the bank when it is balanced; no limit when
        /// null.
        /// </summary>
        public double? MaxDistance
        {
            get => _maxDistance;
            set => setValue(ref _maxDistance, value);
        }

        /// <summary>
        /// The bank's cut over its fill, as last applied.
        /// </summary>
        public string RatioDisplay => FillVolumeM3 > 0 ? (CutVolumeM3 / FillVolumeM3).ToString("N2") : "-";
    }
}
