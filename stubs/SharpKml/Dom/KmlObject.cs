// Stand-in for SharpKml.Dom.KmlObject (SharpKml package, not served): the base of KML objects that carry an id.
using System.Xml;
using SharpKml.Base;

namespace SharpKml.Dom
{
    public abstract class KmlObject : Element
    {
        public string Id { get; set; }

        protected abstract string TagName { get; }

        protected internal override void Write(XmlWriter writer)
        {
            writer.WriteStartElement(TagName, KmlNamespace);
            if (!string.IsNullOrEmpty(Id))
                writer.WriteAttributeString("id", Id);
            WriteContent(writer);
            writer.WriteEndElement();
        }

        protected abstract void WriteContent(XmlWriter writer);
    }
}
