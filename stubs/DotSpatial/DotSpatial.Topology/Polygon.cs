// Stand-in for DotSpatial.Topology.Polygon (DotSpatial package, not served): a polygon given by its outer ring (shell) and optional holes.
using System.Collections.Generic;
using System.Linq;

namespace DotSpatial.Topology
{
    public class Polygon : IBasicGeometry
    {
        public Polygon(IEnumerable<Coordinate> shell) : this(new LinearRing(shell))
        {
        }

        public Polygon(LinearRing shell, params LinearRing[] holes)
        {
            Shell = shell;
            Holes = holes ?? new LinearRing[0];
        }

        public LinearRing Shell { get; }

        public LinearRing[] Holes { get; }

        public IList<Coordinate> Coordinates => Shell.Coordinates.Concat(Holes.SelectMany(h => h.Coordinates)).ToList();

        public int NumGeometries => 1;

        public IBasicGeometry GetBasicGeometryN(int index)
        {
            return this;
        }
    }
}
