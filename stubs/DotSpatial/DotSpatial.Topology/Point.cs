// Stand-in for DotSpatial.Topology.Point (DotSpatial package, not served): a point geometry.
using System.Collections.Generic;

namespace DotSpatial.Topology
{
    public class Point : IBasicGeometry
    {
        private readonly Coordinate _coordinate;

        public Point(Coordinate coordinate)
        {
            _coordinate = coordinate;
        }

        public Point(double x, double y)
        {
            _coordinate = new Coordinate(x, y);
        }

        public Point(double x, double y, double z)
        {
            _coordinate = new Coordinate(x, y, z);
        }

        public Coordinate Coordinate => _coordinate;

        public double X => _coordinate.X;
        public double Y => _coordinate.Y;
        public double Z => _coordinate.Z;

        public IList<Coordinate> Coordinates => new List<Coordinate> { _coordinate };

        public int NumGeometries => 1;

        public IBasicGeometry GetBasicGeometryN(int index)
        {
            return this;
        }
    }
}
