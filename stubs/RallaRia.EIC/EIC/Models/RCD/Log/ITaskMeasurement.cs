// Stand-in for the display maker's RallaRia.EIC SDK (not served): a measurement of a task region.
namespace RallaRia.EIC.Models.RCD.Log
{
    public interface ITaskMeasurement
    {
        IMeter Meter { get; }
    }
}
