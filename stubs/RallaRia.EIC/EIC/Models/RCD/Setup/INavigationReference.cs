// Stand-in for the display maker's RallaRia.EIC SDK (not served): a GPS receiver reference of an equipment configuration.
using RallaRia.EIC.Models.RCD.Spatial;
using RallaRia.RepresentationSystem;

namespace RallaRia.EIC.Models.RCD.Setup
{
    public interface INavigationReference
    {
        DefinedTypeValue NavigationType { get; }
        ISpatialColumn Latitude { get; }
        ISpatialColumn Longitude { get; }
    }
}
