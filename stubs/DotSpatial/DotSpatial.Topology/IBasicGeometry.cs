// Stand-in for DotSpatial.Topology.IBasicGeometry (DotSpatial package, not served): a geometry made of coordinates.
using System.Collections.Generic;

namespace DotSpatial.Topology
{
    public interface IBasicGeometry
    {
        /// <summary>
        /// Every coordinate of the geometry, part after part.
        /// </summary>
        IList<Coordinate> Coordinates { get; }

        /// <summary>
        /// The number of separate geometries (parts) this one is made of.
        /// </summary>
        int NumGeometries { get; }

        IBasicGeometry GetBasicGeometryN(int index);
    }
}
