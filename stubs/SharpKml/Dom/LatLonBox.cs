// Stand-in for SharpKml.Dom.LatLonBox (SharpKml package, not served): the north/south/east/west bounds of a ground overlay.
using System.Xml;

namespace SharpKml.Dom
{
    public class LatLonBox : KmlObject
    {
        public double? North { get; set; }
        public double? South { get; set; }
        public double? East { get; set; }
        public double? West { get; set; }

        protected override string TagName => "LatLonBox";

        protected override void WriteContent(XmlWriter writer)
        {
            WriteValue(writer, "north", North);
            WriteValue(writer, "south", South);
            WriteValue(writer, "east", East);
            WriteValue(writer, "west", West);
        }
    }
}
