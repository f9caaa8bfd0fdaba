// Stand-in for DotSpatial.Projections.Proj4Ellipsoid (DotSpatial is not served): the known ellipsoids.
namespace DotSpatial.Projections
{
    public enum Proj4Ellipsoid
    {
        WGS_1984 = 43
    }
}
