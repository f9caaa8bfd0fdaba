// Stand-in for DotSpatial.Topology.MultiPolygon (DotSpatial package, not served): several polygons as one geometry.
using System.Collections.Generic;
using System.Linq;

namespace DotSpatial.Topology
{
    public class MultiPolygon : IBasicGeometry
    {
        private readonly Polygon[] _polygons;

        public MultiPolygon(Polygon[] polygons)
        {
            _polygons = polygons ?? new Polygon[0];
        }

        public IList<Coordinate> Coordinates => _polygons.SelectMany(p => p.Coordinates).ToList();

        public int NumGeometries => _polygons.Length;

        public IBasicGeometry GetBasicGeometryN(int index)
        {
            return _polygons[index];
        }
    }
}
