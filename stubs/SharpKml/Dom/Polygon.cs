// Stand-in for SharpKml.Dom.Polygon (SharpKml package, not served): a polygon geometry.
using System.Xml;

namespace SharpKml.Dom
{
    public class Polygon : Geometry
    {
        public OuterBoundary OuterBoundary { get; set; }

        protected override string TagName => "Polygon";

        protected override void WriteContent(XmlWriter writer)
        {
            OuterBoundary?.Write(writer);
        }
    }
}
