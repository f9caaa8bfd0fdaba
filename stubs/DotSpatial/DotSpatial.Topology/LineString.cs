// Stand-in for DotSpatial.Topology.LineString (DotSpatial package, not served): a line through a list of coordinates.
using System.Collections.Generic;

namespace DotSpatial.Topology
{
    public class LineString : IBasicGeometry
    {
        private readonly List<Coordinate> _coordinates;

        public LineString(IEnumerable<Coordinate> coordinates)
        {
            _coordinates = new List<Coordinate>(coordinates);
        }

        public virtual IList<Coordinate> Coordinates => _coordinates;

        public int NumPoints => _coordinates.Count;

        public int NumGeometries => 1;

        public IBasicGeometry GetBasicGeometryN(int index)
        {
            return this;
        }
    }
}
