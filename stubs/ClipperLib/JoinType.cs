// Stand-in for clipper_library's ClipperLib.JoinType: how offset corners are joined.
namespace ClipperLib
{
    public enum JoinType
    {
        jtSquare,
        jtRound,
        jtMiter,
    }
}
