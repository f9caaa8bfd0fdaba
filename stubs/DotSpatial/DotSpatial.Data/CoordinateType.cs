// Stand-in for DotSpatial.Data.CoordinateType (DotSpatial package, not served): whether the coordinates of a feature set carry Z (and M) values.
namespace DotSpatial.Data
{
    public enum CoordinateType
    {
        Regular = 0,
        M = 1,
        Z = 2
    }
}
