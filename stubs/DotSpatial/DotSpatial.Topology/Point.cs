// Stand-in for DotSpatial.Topology.Point (DotSpatial package, not served): a point geometry.
namespace DotSpatial.Topology
{
    public class Point : IBasicGeometry
    {
        public Point(double x, double y, double z)
        {
            Coordinate = new Coordinate(x, y, z);
        }

        internal Coordinate Coordinate { get; }
    }
}
