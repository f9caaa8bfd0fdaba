// Stand-in for DotSpatial.Data.DataSet (DotSpatial package, not served): the base of data sets: the projection their coordinates are in.
using DotSpatial.Projections;

namespace DotSpatial.Data
{
    public class DataSet
    {
        public ProjectionInfo Projection { get; set; }

        public string Filename { get; set; }
    }
}
