// Stand-in for SharpKml.Dom.Overlay (SharpKml package, not served): the base of image overlays (draw order and image link).
using System.Xml;

namespace SharpKml.Dom
{
    public abstract class Overlay : Feature
    {
        public int? DrawOrder { get; set; }

        public Icon Icon { get; set; }

        protected override void WriteContent(XmlWriter writer)
        {
            base.WriteContent(writer);
            WriteValue(writer, "drawOrder", DrawOrder);
            Icon?.Write(writer);
        }
    }
}
