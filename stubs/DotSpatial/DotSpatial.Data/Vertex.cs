// Stand-in for DotSpatial.Data.Vertex (DotSpatial package, not served): an X/Y position.
namespace DotSpatial.Data
{
    public struct Vertex
    {
        public double X;
        public double Y;

        public Vertex(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
