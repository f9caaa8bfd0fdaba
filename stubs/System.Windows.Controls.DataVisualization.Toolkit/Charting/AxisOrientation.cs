// Stand-in for the WPF Toolkit charting's AxisOrientation.
namespace System.Windows.Controls.DataVisualization.Charting
{
    /// <summary>
    /// Whether an axis runs across (X) or up (Y); None lets the series it belongs to decide.
    /// </summary>
    public enum AxisOrientation
    {
        None,
        X,
        Y,
    }
}
