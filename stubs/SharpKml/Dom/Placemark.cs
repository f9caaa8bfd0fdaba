// Stand-in for SharpKml.Dom.Placemark (SharpKml package, not served): a feature with a geometry.
using System.Xml;

namespace SharpKml.Dom
{
    public class Placemark : Feature
    {
        public Geometry Geometry { get; set; }

        protected override string TagName => "Placemark";

        protected override void WriteContent(XmlWriter writer)
        {
            base.WriteContent(writer);
            Geometry?.Write(writer);
        }
    }
}
