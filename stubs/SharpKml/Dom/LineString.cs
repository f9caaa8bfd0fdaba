// Stand-in for SharpKml.Dom.LineString (SharpKml package, not served): a line geometry.
using System.Xml;

namespace SharpKml.Dom
{
    public class LineString : Geometry
    {
        public CoordinateCollection Coordinates { get; set; }

        public AltitudeMode? AltitudeMode { get; set; }

        public bool? Tessellate { get; set; }

        protected override string TagName => "LineString";

        protected override void WriteContent(XmlWriter writer)
        {
            WriteValue(writer, "tessellate", Tessellate);
            if (AltitudeMode.HasValue)
                WriteValue(writer, "altitudeMode", AltitudeModeText.Of(AltitudeMode.Value));
            Coordinates?.Write(writer);
        }
    }
}
