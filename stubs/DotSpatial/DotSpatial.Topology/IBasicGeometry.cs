// Stand-in for DotSpatial.Topology.IBasicGeometry (DotSpatial package, not served): the point, line and polygon
// geometries a feature set takes. (The package's Geometry base class is left out: its name clashes with WPF's
// Geometry, which the code imports beside it.)
namespace DotSpatial.Topology
{
    public interface IBasicGeometry
    {
    }
}
