// Stand-in for DotSpatial.Projections.Datum (DotSpatial is not served): a named datum on a spheroid.
namespace DotSpatial.Projections
{
    public class Datum
    {
        internal Datum(string name, Spheroid spheroid)
        {
            Name = name;
            Spheroid = spheroid;
        }

        public string Name { get; }

        public Spheroid Spheroid { get; }
    }
}
