// Stand-in for SharpKml.Dom.BasicLink (SharpKml package, not served): a link with an href.
using System;
using System.Xml;

namespace SharpKml.Dom
{
    public abstract class BasicLink : KmlObject
    {
        public Uri Href { get; set; }

        protected override void WriteContent(XmlWriter writer)
        {
            if (Href != null)
                WriteValue(writer, "href", Href.OriginalString);
        }
    }
}
