// Stand-in for clipper_library's ClipperLib.EndType: whether a path is closed, and how the ends of
// an open one are offset.
namespace ClipperLib
{
    public enum EndType
    {
        etClosedPolygon,
        etClosedLine,
        etOpenButt,
        etOpenSquare,
    }
}
