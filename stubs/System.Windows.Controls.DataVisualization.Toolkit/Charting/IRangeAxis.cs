// Stand-in for the WPF Toolkit charting's IRangeAxis.
namespace System.Windows.Controls.DataVisualization.Charting
{
    /// <summary>
    /// An axis over a range of values.
    /// </summary>
    public interface IRangeAxis
    {
        /// <summary>
        /// The value at a position along the axis, counted from its start (the left or the bottom
        /// of the plot area), as last drawn.
        /// </summary>
        IComparable GetValueAtPosition(UnitValue position);
    }
}
