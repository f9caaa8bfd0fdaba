// Stand-in for SharpKml.Dom.LinearRing (SharpKml package, not served): a closed ring geometry.
using System.Xml;

namespace SharpKml.Dom
{
    public class LinearRing : Geometry
    {
        public CoordinateCollection Coordinates { get; set; }

        protected override string TagName => "LinearRing";

        protected override void WriteContent(XmlWriter writer)
        {
            Coordinates?.Write(writer);
        }
    }
}
