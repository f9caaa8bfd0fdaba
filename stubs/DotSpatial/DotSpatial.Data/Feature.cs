// Stand-in for DotSpatial.Data.Feature (DotSpatial package, not served): a geometry with its row of attributes.
using System.Data;
using DotSpatial.Topology;

namespace DotSpatial.Data
{
    public class Feature : IFeature
    {
        public Feature(IBasicGeometry geometry)
        {
            BasicGeometry = geometry;
        }

        public IBasicGeometry BasicGeometry { get; }

        public DataRow DataRow { get; set; }
    }
}
