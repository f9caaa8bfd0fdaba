// Stand-in for SharpKml.Dom.Atom.Author (SharpKml package, not served): the atom:author of a feature.
using System.Xml;
using SharpKml.Base;

namespace SharpKml.Dom.Atom
{
    public class Author : Element
    {
        public string Name { get; set; }

        protected internal override void Write(XmlWriter writer)
        {
            writer.WriteStartElement("author", AtomNamespace);
            if (Name != null)
                writer.WriteElementString("name", AtomNamespace, Name);
            writer.WriteEndElement();
        }
    }
}
