// Stand-in for SharpKml.Dom.LineString (SharpKml package, not served): a line geometry.
using System.Xml;

namespace SharpKml.Dom
{
    public class LineString : Geometry
    {
        public CoordinateCollection Coordinates { get; set; }

        public AltitudeMode? AltitudeMode { get; set; }

        protected override string TagName => "LineString";

        protected override void WriteContent(XmlWriter writer)
        {
            if (AltitudeMode.HasValue)
            {
                // KML spells the mode in lower camel case, e.g. "clampToGround".
                string mode = AltitudeMode.Value.ToString();
                WriteValue(writer, "altitudeMode", char.ToLowerInvariant(mode[0]) + mode.Substring(1));
            }
            Coordinates?.Write(writer);
        }
    }
}
