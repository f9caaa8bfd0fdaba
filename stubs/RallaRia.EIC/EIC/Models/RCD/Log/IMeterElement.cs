// Stand-in for the display maker's RallaRia.EIC SDK (not served): a metered, measured, control or target element of a meter.
using RallaRia.EIC.Models.RCD.Spatial;
using RallaRia.RepresentationSystem;

namespace RallaRia.EIC.Models.RCD.Log
{
    public interface IMeterElement
    {
        Representation Representation { get; }
        bool IsVRColumn { get; }
        ISpatialColumn VRColumn { get; }
        ISpatialColumn VRSpatialColumn { get; }
        double Calibration { get; }
        VariableNumber Turnout { get; }
    }
}
