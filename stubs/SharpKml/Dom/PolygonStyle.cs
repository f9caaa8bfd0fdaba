// Stand-in for SharpKml.Dom.PolygonStyle (SharpKml package, not served): polygon fill and outline.
using System.Xml;

namespace SharpKml.Dom
{
    public class PolygonStyle : ColorStyle
    {
        public bool? Fill { get; set; }

        public bool? Outline { get; set; }

        protected override string TagName => "PolyStyle";

        protected override void WriteContent(XmlWriter writer)
        {
            base.WriteContent(writer);
            WriteValue(writer, "fill", Fill);
            WriteValue(writer, "outline", Outline);
        }
    }
}
