// Stand-in for SharpKml.Dom.GroundOverlay (SharpKml package, not served): an image draped on the ground within a lat/lon box.
using System.Xml;

namespace SharpKml.Dom
{
    public class GroundOverlay : Overlay
    {
        public LatLonBox Bounds { get; set; }

        protected override string TagName => "GroundOverlay";

        protected override void WriteContent(XmlWriter writer)
        {
            base.WriteContent(writer);
            Bounds?.Write(writer);
        }
    }
}
