// Stand-in for DotSpatial.Topology.IBasicGeometry (DotSpatial package, not served): a geometry made of coordinates.
// (The package's Geometry base class is left out: its name clashes with WPF's Geometry, which the code imports beside it.)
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
