// Stand-in for DotSpatial.Data.IFeature (DotSpatial package, not served): a geometry with its row of attributes.
using System.Data;

namespace DotSpatial.Data
{
    public interface IFeature
    {
        /// <summary>
        /// The feature's row in its feature set's DataTable.
        /// </summary>
        DataRow DataRow { get; }
    }
}
