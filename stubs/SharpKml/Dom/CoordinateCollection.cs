// Stand-in for SharpKml.Dom.CoordinateCollection (SharpKml package, not served): the coordinates of a geometry, written as lon,lat[,alt] tuples.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SharpKml.Base;

namespace SharpKml.Dom
{
    public class CoordinateCollection : Element, ICollection<Vector>
    {
        private readonly List<Vector> _points = new List<Vector>();

        public CoordinateCollection()
        {
        }

        public CoordinateCollection(IEnumerable<Vector> points)
        {
            _points.AddRange(points);
        }

        public int Count => _points.Count;

        public bool IsReadOnly => false;

        public void Add(Vector item) => _points.Add(item);

        public void Clear() => _points.Clear();

        public bool Contains(Vector item) => _points.Contains(item);

        public void CopyTo(Vector[] array, int arrayIndex) => _points.CopyTo(array, arrayIndex);

        public bool Remove(Vector item) => _points.Remove(item);

        public IEnumerator<Vector> GetEnumerator() => _points.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        protected internal override void Write(XmlWriter writer)
        {
            writer.WriteElementString("coordinates", KmlNamespace, string.Join("\n", _points.Select(p => p.ToString())));
        }
    }
}
