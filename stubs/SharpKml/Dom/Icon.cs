// Stand-in for SharpKml.Dom.Icon (SharpKml package, not served): an image link with an href.
using System;
using System.Xml;

namespace SharpKml.Dom
{
    public class Icon : KmlObject
    {
        public Uri Href { get; set; }

        protected override string TagName => "Icon";

        protected override void WriteContent(XmlWriter writer)
        {
            if (Href != null)
                WriteValue(writer, "href", Href.OriginalString);
        }
    }
}
