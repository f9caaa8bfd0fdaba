// Stand-in for SharpKml.Dom.BalloonStyle (SharpKml package, not served): the text of a feature's balloon.
using System.Xml;

namespace SharpKml.Dom
{
    public class BalloonStyle : KmlObject
    {
        public string Text { get; set; }

        protected override string TagName => "BalloonStyle";

        protected override void WriteContent(XmlWriter writer)
        {
            WriteValue(writer, "text", Text);
        }
    }
}
