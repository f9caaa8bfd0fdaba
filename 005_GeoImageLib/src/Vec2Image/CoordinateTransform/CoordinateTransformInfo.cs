/*
 * Enumerates hemispheres, signed north-positive, and the available coordinate transformation
 * directions.
 */
namespace GeoImageLib.Vec2Image.CoordinateTransform
{
    public enum Hemisphere
    {
        North = 1,
        Unknown = 0,
        South = -1
    }

    public enum Transformation
    {
        LatLon2Utm, Utm2LatLon, Null
    }
}
