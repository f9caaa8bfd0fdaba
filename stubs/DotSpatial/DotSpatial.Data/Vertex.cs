// Stand-in for DotSpatial.Data.Vertex (DotSpatial package, not served): the code names it only in nameof(Vertex).
namespace DotSpatial.Data
{
    public struct Vertex
    {
    }
}
