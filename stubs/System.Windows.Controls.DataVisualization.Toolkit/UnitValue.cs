// Stand-in for the WPF Toolkit charting's System.Windows.Controls.DataVisualization.UnitValue.
namespace System.Windows.Controls.DataVisualization
{
    /// <summary>
    /// A length with its unit, e.g. a position along an axis in pixels.
    /// </summary>
    public struct UnitValue
    {
        public UnitValue(double value, Unit unit)
        {
            Value = value;
            Unit = unit;
        }

        public double Value { get; }

        public Unit Unit { get; }
    }
}
