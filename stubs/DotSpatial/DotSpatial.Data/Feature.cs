// Stand-in for DotSpatial.Data.Feature (DotSpatial package, not served): a geometry with its row of attributes.
using System.Data;
using DotSpatial.Topology;

namespace DotSpatial.Data
{
    internal class Feature : IFeature
    {
        public Feature(IBasicGeometry geometry, DataRow dataRow)
        {
            BasicGeometry = geometry;
            DataRow = dataRow;
        }

        public IBasicGeometry BasicGeometry { get; }

        public DataRow DataRow { get; }
    }
}
