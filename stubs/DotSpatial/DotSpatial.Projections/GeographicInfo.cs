// Stand-in for DotSpatial.Projections.GeographicInfo (DotSpatial is not served): the geographic system under a projection.
namespace DotSpatial.Projections
{
    public class GeographicInfo
    {
        internal GeographicInfo(string name, Datum datum)
        {
            Name = name;
            Datum = datum;
        }

        public string Name { get; }

        public Datum Datum { get; }
    }
}
