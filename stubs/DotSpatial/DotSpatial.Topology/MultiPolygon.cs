// Stand-in for DotSpatial.Topology.MultiPolygon (DotSpatial package, not served): several polygons as one geometry.
namespace DotSpatial.Topology
{
    public class MultiPolygon : IBasicGeometry
    {
        public MultiPolygon(Polygon[] polygons)
        {
            Polygons = polygons ?? new Polygon[0];
        }

        internal Polygon[] Polygons { get; }
    }
}
