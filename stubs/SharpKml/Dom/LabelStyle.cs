// Stand-in for SharpKml.Dom.LabelStyle (SharpKml package, not served): label colour and scale.
using System.Xml;

namespace SharpKml.Dom
{
    public class LabelStyle : ColorStyle
    {
        public double? Scale { get; set; }

        protected override string TagName => "LabelStyle";

        protected override void WriteContent(XmlWriter writer)
        {
            base.WriteContent(writer);
            WriteValue(writer, "scale", Scale);
        }
    }
}
