// Stand-in for SharpKml.Dom.Feature (SharpKml package, not served): the base of named KML features (name, author, description, style url, inline styles).
using System;
using System.Collections.Generic;
using System.Xml;

namespace SharpKml.Dom
{
    public abstract class Feature : KmlObject
    {
        private readonly List<Style> _styles = new List<Style>();

        public string Name { get; set; }

        public Atom.Author AtomAuthor { get; set; }

        public Description Description { get; set; }

        public Uri StyleUrl { get; set; }

        public IReadOnlyCollection<Style> Styles => _styles;

        public void AddStyle(Style style)
        {
            if (style == null)
                throw new ArgumentNullException(nameof(style));
            _styles.Add(style);
        }

        protected override void WriteContent(XmlWriter writer)
        {
            WriteValue(writer, "name", Name);
            AtomAuthor?.Write(writer);
            Description?.Write(writer);
            if (StyleUrl != null)
                WriteValue(writer, "styleUrl", StyleUrl.OriginalString);
            foreach (var style in _styles)
                style.Write(writer);
        }
    }
}
