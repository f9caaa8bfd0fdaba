// Stand-in for DotSpatial.Topology.MultiPolygon (DotSpatial package, not served): several polygons as one geometry.
using System.Collections.Generic;
using System.Linq;

namespace DotSpatial.Topology
{
    public class MultiPolygon : Geometry
    {
        private readonly Polygon[] _polygons;

        public MultiPolygon(Polygon[] polygons)
        {
            _polygons = polygons ?? new Polygon[0];
        }

        public override IList<Coordinate> Coordinates => _polygons.SelectMany(p => p.Coordinates).ToList();

        public override int NumGeometries => _polygons.Length;

        public override IBasicGeometry GetBasicGeometryN(int index)
        {
            return _polygons[index];
        }
    }
}
