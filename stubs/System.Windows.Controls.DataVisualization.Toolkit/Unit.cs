// Stand-in for the WPF Toolkit charting's System.Windows.Controls.DataVisualization.Unit.
namespace System.Windows.Controls.DataVisualization
{
    /// <summary>
    /// The unit of a <see cref="UnitValue"/>.
    /// </summary>
    public enum Unit
    {
        Pixels,
    }
}
