// Stand-in for the WPF Toolkit charting's LinearAxis.
namespace System.Windows.Controls.DataVisualization.Charting
{
    /// <summary>
    /// An axis of numbers from Minimum to Maximum; either left unset is taken from the data.
    /// </summary>
    public class LinearAxis : Axis, IRangeAxis
    {
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double?), typeof(LinearAxis),
                new PropertyMetadata(null, onRangeChanged));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double?), typeof(LinearAxis),
                new PropertyMetadata(null, onRangeChanged));

        public double? Minimum
        {
            get => (double?)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double? Maximum
        {
            get => (double?)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        /// <summary>
        /// The range drawn last (the set Minimum and Maximum, or the data's).
        /// </summary>
        internal double ActualMinimum { get; set; }

        internal double ActualMaximum { get; set; } = 1;

        public IComparable GetValueAtPosition(UnitValue position)
        {
            if (ActualLength <= 0)
            {
                return ActualMinimum;
            }
            return ActualMinimum + position.Value / ActualLength * (ActualMaximum - ActualMinimum);
        }

        private static void onRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((LinearAxis)d).Invalidate();
        }
    }
}
