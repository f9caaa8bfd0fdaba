using CommonLib.HelperCode;
using OxyPlot;

namespace ControlOverlays.SubControls
{
    /// <summary>
    /// A chart point of the profile sweeper's section line: the series plot it through
    /// IDataPointProvider, and the tracker text reads xWithUnit and yWithUnit.
    /// </summary>
    public class CustomDataPoint : IDataPointProvider
    {
        public CustomDataPoint(DataPoint point)
        {
            X = point.X;
            Y = point.Y;
        }

        public double X { get; }

        public double Y { get; }

        public string xWithUnit => Units.FormatAsChosenLengthUnits(X, "F2");

        public string yWithUnit => Units.FormatAsChosenLengthUnits(Y, "F2");

        public DataPoint GetDataPoint() => new DataPoint(X, Y);
    }
}
