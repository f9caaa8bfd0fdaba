// Stand-in for SharpKml.Dom.CoordinateCollection (SharpKml package, not served): the coordinates of a geometry, written as lon,lat[,alt] tuples.
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SharpKml.Base;

namespace SharpKml.Dom
{
    public class CoordinateCollection : Element
    {
        private readonly List<Vector> _points = new List<Vector>();

        public void Add(Vector item) => _points.Add(item);

        protected internal override void Write(XmlWriter writer)
        {
            writer.WriteElementString("coordinates", KmlNamespace, string.Join("\n", _points.Select(p => p.ToString())));
        }
    }
}
