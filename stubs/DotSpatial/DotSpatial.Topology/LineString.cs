// Stand-in for DotSpatial.Topology.LineString (DotSpatial package, not served): a line through a list of coordinates.
using System.Collections.Generic;

namespace DotSpatial.Topology
{
    public class LineString : IBasicGeometry
    {
        public LineString(IEnumerable<Coordinate> coordinates)
        {
            Coordinates = new List<Coordinate>(coordinates);
        }

        internal List<Coordinate> Coordinates { get; }
    }
}
