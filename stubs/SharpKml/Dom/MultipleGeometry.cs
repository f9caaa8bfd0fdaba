// Stand-in for SharpKml.Dom.MultipleGeometry (SharpKml package, not served): a geometry made of several geometries.
using System;
using System.Collections.Generic;
using System.Xml;

namespace SharpKml.Dom
{
    public class MultipleGeometry : Geometry
    {
        private readonly List<Geometry> _geometries = new List<Geometry>();

        public void AddGeometry(Geometry geometry)
        {
            if (geometry == null)
                throw new ArgumentNullException(nameof(geometry));
            _geometries.Add(geometry);
        }

        protected override string TagName => "MultiGeometry";

        protected override void WriteContent(XmlWriter writer)
        {
            foreach (var geometry in _geometries)
                geometry.Write(writer);
        }
    }
}
