// Stand-in for SharpKml.Dom.ColorStyle (SharpKml package, not served): a style part with a colour.
using System.Xml;
using SharpKml.Base;

namespace SharpKml.Dom
{
    public abstract class ColorStyle : KmlObject
    {
        public Color32? Color { get; set; }

        protected override void WriteContent(XmlWriter writer)
        {
            if (Color.HasValue)
                WriteValue(writer, "color", Color.Value.ToString());
        }
    }
}
