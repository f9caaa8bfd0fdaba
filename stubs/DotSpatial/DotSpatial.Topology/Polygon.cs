// Stand-in for DotSpatial.Topology.Polygon (DotSpatial package, not served): a polygon given by its outer ring (shell).
using System.Collections.Generic;

namespace DotSpatial.Topology
{
    public class Polygon : IBasicGeometry
    {
        /// <summary>
        /// The shell is closed: when its last coordinate differs from the first, the first is added again.
        /// </summary>
        public Polygon(IEnumerable<Coordinate> shell)
        {
            Shell = new List<Coordinate>(shell);
            if (Shell.Count > 0)
            {
                var first = Shell[0];
                var last = Shell[Shell.Count - 1];
                if (first.X != last.X || first.Y != last.Y)
                    Shell.Add(new Coordinate(first.X, first.Y, first.Z));
            }
        }

        internal List<Coordinate> Shell { get; }
    }
}
