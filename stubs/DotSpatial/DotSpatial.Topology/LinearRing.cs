// Stand-in for DotSpatial.Topology.LinearRing (DotSpatial package, not served): a closed line: the last coordinate equals the first.
using System.Collections.Generic;

namespace DotSpatial.Topology
{
    public class LinearRing : LineString
    {
        public LinearRing(IEnumerable<Coordinate> coordinates) : base(close(coordinates))
        {
        }

        private static IEnumerable<Coordinate> close(IEnumerable<Coordinate> coordinates)
        {
            var list = new List<Coordinate>(coordinates);
            if (list.Count > 0)
            {
                var first = list[0];
                var last = list[list.Count - 1];
                if (first.X != last.X || first.Y != last.Y)
                    list.Add(new Coordinate(first.X, first.Y, first.Z));
            }
            return list;
        }
    }
}
