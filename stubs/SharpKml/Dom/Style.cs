// Stand-in for SharpKml.Dom.Style (SharpKml package, not served): a style made of icon, label, line, polygon and balloon styles.
using System.Xml;

namespace SharpKml.Dom
{
    public class Style : KmlObject
    {
        public IconStyle Icon { get; set; }
        public LabelStyle Label { get; set; }
        public LineStyle Line { get; set; }
        public PolygonStyle Polygon { get; set; }
        public BalloonStyle Balloon { get; set; }

        protected override string TagName => "Style";

        protected override void WriteContent(XmlWriter writer)
        {
            Icon?.Write(writer);
            Label?.Write(writer);
            Line?.Write(writer);
            Polygon?.Write(writer);
            Balloon?.Write(writer);
        }
    }
}
