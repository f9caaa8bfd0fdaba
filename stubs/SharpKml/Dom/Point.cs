// Stand-in for SharpKml.Dom.Point (SharpKml package, not served): a point geometry.
using System.Xml;
using SharpKml.Base;

namespace SharpKml.Dom
{
    public class Point : Geometry
    {
        public Vector Coordinate { get; set; }

        protected override string TagName => "Point";

        protected override void WriteContent(XmlWriter writer)
        {
            if (Coordinate != null)
                writer.WriteElementString("coordinates", KmlNamespace, Coordinate.ToString());
        }
    }
}
