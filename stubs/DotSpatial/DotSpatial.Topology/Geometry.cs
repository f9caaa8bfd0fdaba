// Stand-in for DotSpatial.Topology.Geometry (DotSpatial package, not served): the base of the geometries.
using System.Collections.Generic;

namespace DotSpatial.Topology
{
    public abstract class Geometry : IBasicGeometry
    {
        public abstract IList<Coordinate> Coordinates { get; }

        public virtual int NumGeometries => 1;

        public virtual IBasicGeometry GetBasicGeometryN(int index)
        {
            return this;
        }
    }
}
