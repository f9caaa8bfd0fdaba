// Stand-in for SharpKml.Dom.LineStyle (SharpKml package, not served): line colour, width and label visibility.
using System.Xml;

namespace SharpKml.Dom
{
    public class LineStyle : ColorStyle
    {
        public double? Width { get; set; }

        public bool? LabelVisibility { get; set; }

        protected override string TagName => "LineStyle";

        protected override void WriteContent(XmlWriter writer)
        {
            base.WriteContent(writer);
            WriteValue(writer, "width", Width);
            WriteValue(writer, "labelVisibility", LabelVisibility, GxNamespace);
        }
    }
}
