// Stand-in for the WPF Toolkit charting's Axis.
namespace System.Windows.Controls.DataVisualization.Charting
{
    /// <summary>
    /// An axis of a chart: where it is drawn and whether grid lines are drawn across the plot.
    /// The chart draws it (see ChartPlot); a change of these settings redraws the chart.
    /// </summary>
    public abstract class Axis : Control
    {
        public static readonly DependencyProperty LocationProperty =
            DependencyProperty.Register(nameof(Location), typeof(AxisLocation), typeof(Axis),
                new PropertyMetadata(AxisLocation.Auto, onSettingChanged));

        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register(nameof(Orientation), typeof(AxisOrientation), typeof(Axis),
                new PropertyMetadata(AxisOrientation.None, onSettingChanged));

        public static readonly DependencyProperty ShowGridLinesProperty =
            DependencyProperty.Register(nameof(ShowGridLines), typeof(bool), typeof(Axis),
                new PropertyMetadata(false, onSettingChanged));

        public AxisLocation Location
        {
            get => (AxisLocation)GetValue(LocationProperty);
            set => SetValue(LocationProperty, value);
        }

        public AxisOrientation Orientation
        {
            get => (AxisOrientation)GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }

        public bool ShowGridLines
        {
            get => (bool)GetValue(ShowGridLinesProperty);
            set => SetValue(ShowGridLinesProperty, value);
        }

        /// <summary>
        /// The chart drawing this axis (set when it is one of the chart's axes or the axis of one of
        /// its series).
        /// </summary>
        internal Chart OwnerChart { get; set; }

        /// <summary>
        /// The series this axis belongs to, when it is a series' own axis.
        /// </summary>
        internal DataPointSeries OwnerSeries { get; set; }

        /// <summary>
        /// The length in pixels of the plot area along this axis, as last drawn.
        /// </summary>
        internal double ActualLength { get; set; }

        /// <summary>
        /// Whether the axis' values are drawn (its labels are drawn inside the plot area, so its
        /// Width does not matter).
        /// </summary>
        internal bool IsShown => Visibility == Visibility.Visible;

        internal void Invalidate()
        {
            (OwnerChart ?? OwnerSeries?.Owner)?.Invalidate();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == VisibilityProperty)
            {
                Invalidate();
            }
        }

        private static void onSettingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Axis)d).Invalidate();
        }
    }
}
