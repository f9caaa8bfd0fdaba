// Stand-in for DotSpatial.Projections.GeographicInfo (DotSpatial is not served): the geographic system under a projection.
namespace DotSpatial.Projections
{
    public class GeographicInfo
    {
        public GeographicInfo(string name, Datum datum)
        {
            Name = name;
            Datum = datum;
        }

        public string Name { get; set; }

        public Datum Datum { get; set; }
    }
}
