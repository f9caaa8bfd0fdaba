// Stand-in for the display maker's RallaRia.EIC SDK (not served): a meter of a logged operation.
namespace RallaRia.EIC.Models.RCD.Log
{
    public interface IMeter
    {
        int ID { get; }
        bool HasRates { get; }
        IMeterElement MeteredElement { get; }
        IMeterElement MeasuredElement { get; }
        IMeterElement ControlElement { get; }
        IMeterElement TargetElement { get; }
    }
}
