// Stand-in for the WPF Toolkit charting's ColumnSeries.
namespace System.Windows.Controls.DataVisualization.Charting
{
    /// <summary>
    /// A series drawn as a column from zero up (or down) to each point's value, on the chart's
    /// axes.
    /// </summary>
    public class ColumnSeries : DataPointSeries
    {
    }
}
