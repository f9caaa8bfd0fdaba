using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    /// <summary>
    /// A growable set of measurement arrows; each is added at (0, 0) and placed later by index.
    /// </summary>
    public class LineList
    {
        private readonly List<ShapeArrow> _lines = new List<ShapeArrow>();

        public ShapeArrow this[int index] => _lines[index];

        public ShapeArrow Add(Color color, double thickness, DashStyle dash, bool arrowAtStart, bool arrowAtEnd, int id)
        {
            var arrow = new ShapeArrow(new Point(0, 0), new Point(0, 0), color, thickness, dash, arrowAtStart, arrowAtEnd, null, id);
            _lines.Add(arrow);
            return arrow;
        }

        public void Clear()
        {
            _lines.Clear();
        }

        public IEnumerable<ShapeArrow> GetList()
        {
            return _lines;
        }
    }
}
