/*
 * Enumerates the three outline shapes available for marker symbols.
 */
namespace GeoImageLib.Vec2Image.DataSources
{
    public enum MarkerShape
    {
        Circle, Square, Triangle
    };
}
