using OxyPlot.Axes;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// A linear axis of a profile chart whose changes the chart hands on, so charts shown together
    /// keep one zoom.
    /// </summary>
    public class LinearAxisWithZoomSync : LinearAxis
    {
    }
}
