using System.Collections.Generic;
using System.Windows.Media;

namespace Shapes
{
    /// <summary>
    /// A growable set of filled polygons; each is added empty and given its points later by index.
    /// </summary>
    public class PolygonList
    {
        private readonly List<ShapePolygon> _polygons = new List<ShapePolygon>();

        public int Count => _polygons.Count;

        public ShapePolygon this[int index] => _polygons[index];

        public ShapePolygon Add(Color lineColor, double lineWidth, DashStyle dash, int id)
        {
            var polygon = new ShapePolygon { LineColor = lineColor, LineWidth = lineWidth, Dash = dash, Id = id };
            _polygons.Add(polygon);
            return polygon;
        }

        public void Clear()
        {
            _polygons.Clear();
        }

        public IEnumerable<ShapePolygon> GetList()
        {
            return _polygons;
        }
    }
}
