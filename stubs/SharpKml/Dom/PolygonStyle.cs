// Stand-in for SharpKml.Dom.PolygonStyle (SharpKml package, not served): whether a polygon is filled.
using System.Xml;

namespace SharpKml.Dom
{
    public class PolygonStyle : KmlObject
    {
        public bool? Fill { get; set; }

        protected override string TagName => "PolyStyle";

        protected override void WriteContent(XmlWriter writer)
        {
            WriteValue(writer, "fill", Fill);
        }
    }
}
