// Stand-in for DotSpatial.Topology.FeatureType (DotSpatial package, not served): the kind of geometry a feature set holds.
namespace DotSpatial.Topology
{
    public enum FeatureType
    {
        Unspecified = 0,
        Point = 1,
        Line = 2,
        Polygon = 3,
        MultiPoint = 4
    }
}
