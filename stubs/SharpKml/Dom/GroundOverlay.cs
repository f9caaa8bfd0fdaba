// Stand-in for SharpKml.Dom.GroundOverlay (SharpKml package, not served): an image draped on the ground within a lat/lon box.
using System.Xml;

namespace SharpKml.Dom
{
    public class GroundOverlay : Feature
    {
        public int? DrawOrder { get; set; }

        public Icon Icon { get; set; }

        public LatLonBox Bounds { get; set; }

        protected override string TagName => "GroundOverlay";

        protected override void WriteContent(XmlWriter writer)
        {
            base.WriteContent(writer);
            WriteValue(writer, "drawOrder", DrawOrder);
            Icon?.Write(writer);
            Bounds?.Write(writer);
        }
    }
}
