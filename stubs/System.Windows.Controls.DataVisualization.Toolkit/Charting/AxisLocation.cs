// Stand-in for the WPF Toolkit charting's AxisLocation.
namespace System.Windows.Controls.DataVisualization.Charting
{
    /// <summary>
    /// The edge of the plot area an axis is drawn along; Auto puts X axes at the bottom and Y axes
    /// on the left.
    /// </summary>
    public enum AxisLocation
    {
        Auto,
        Left,
        Top,
        Right,
        Bottom,
    }
}
