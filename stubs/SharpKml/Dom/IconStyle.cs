// Stand-in for SharpKml.Dom.IconStyle (SharpKml package, not served): icon colour, scale and image.
using System;
using System.Xml;

namespace SharpKml.Dom
{
    public class IconStyle : ColorStyle
    {
        public double? Scale { get; set; }

        public IconLink Icon { get; set; }

        protected override string TagName => "IconStyle";

        protected override void WriteContent(XmlWriter writer)
        {
            base.WriteContent(writer);
            WriteValue(writer, "scale", Scale);
            Icon?.Write(writer);
        }

        /// <summary>
        /// The image of an icon style.
        /// </summary>
        public sealed class IconLink : Dom.Icon
        {
            public IconLink(Uri href)
            {
                Href = href;
            }
        }
    }
}
