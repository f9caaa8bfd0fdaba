// Stand-in for SharpKml.Dom.Description (SharpKml package, not served): the description text of a feature.
using System.Xml;
using SharpKml.Base;

namespace SharpKml.Dom
{
    public class Description : Element
    {
        public string Text { get; set; }

        protected internal override void Write(XmlWriter writer)
        {
            writer.WriteStartElement("description", KmlNamespace);
            if (Text != null)
                writer.WriteString(Text);
            writer.WriteEndElement();
        }
    }
}
