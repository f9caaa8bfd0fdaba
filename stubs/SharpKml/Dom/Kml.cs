// Stand-in for SharpKml.Dom.Kml (SharpKml package, not served): the root of a KML document.
using System.Xml;
using SharpKml.Base;

namespace SharpKml.Dom
{
    public class Kml : Element
    {
        public Feature Feature { get; set; }

        protected internal override void Write(XmlWriter writer)
        {
            writer.WriteStartElement("kml", KmlNamespace);
            writer.WriteAttributeString("xmlns", "atom", null, AtomNamespace);
            writer.WriteAttributeString("xmlns", "gx", null, GxNamespace);
            Feature?.Write(writer);
            writer.WriteEndElement();
        }
    }
}
