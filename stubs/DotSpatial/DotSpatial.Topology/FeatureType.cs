// Stand-in for DotSpatial.Topology.FeatureType (DotSpatial package, not served): the kind of geometry a feature set holds.
namespace DotSpatial.Topology
{
    public enum FeatureType
    {
        Point,
        Line,
        Polygon
    }
}
