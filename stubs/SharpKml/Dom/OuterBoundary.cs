// Stand-in for SharpKml.Dom.OuterBoundary (SharpKml package, not served): the outer ring of a polygon.
using System.Xml;
using SharpKml.Base;

namespace SharpKml.Dom
{
    public class OuterBoundary : Element
    {
        public LinearRing LinearRing { get; set; }

        protected internal override void Write(XmlWriter writer)
        {
            writer.WriteStartElement("outerBoundaryIs", KmlNamespace);
            LinearRing?.Write(writer);
            writer.WriteEndElement();
        }
    }
}
