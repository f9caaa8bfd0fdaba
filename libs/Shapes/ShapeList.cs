using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    /// <summary>
    /// A growable set of shapes that all take the list's style when added. Editors add shapes with
    /// Ids, reach them by index to move them, and hand GetList to the map.
    /// </summary>
    public class ShapeList
    {
        private readonly List<IShape> _shapes = new List<IShape>();

        public double LineThickness { get; set; } = 1;
        public Color LineColor { get; set; } = Colors.Black;
        public DashStyle LineDashStyle { get; set; } = DashStyles.Solid;
        public SolidColorBrush LineBrush { get; set; } = Brushes.Black;
        public SolidColorBrush FillBrush { get; set; } = Brushes.White;

        /// <summary>Circle radius, in pixels.</summary>
        public double Radius { get; set; } = 3;

        public double TextOffset { get; set; }
        public double TextOffsetAngle { get; set; }

        public int Count => _shapes.Count;

        public IShape this[int index] => _shapes[index];

        /// <summary>A line (an arrow with no heads) in the list's line style.</summary>
        public ShapeArrow AddLine(int id)
        {
            return add(new ShapeArrow(new Point(0, 0), new Point(0, 0), LineColor, LineThickness, LineDashStyle, false, false, null, id));
        }

        /// <summary>An arc drawn with the given brush and thickness; arcs are always drawn solid.</summary>
        public ShapeCircleArc AddArc(SolidColorBrush brush, double thickness, DashStyle dash, int id)
        {
            return add(new ShapeCircleArc(new Point(0, 0), 0, 0, 0, brush, thickness, null, id));
        }

        /// <summary>An empty text in the line colour, offset by TextOffset along TextOffsetAngle.</summary>
        public ShapeText AddText(int id)
        {
            return add(new ShapeText(new Point(0, 0), "", LineColor, null, ShapeText.DEFAULT_SIZE, id)
            {
                Offset = TextOffset,
                OffsetAngle = TextOffsetAngle
            });
        }

        public ShapeCircle AddCircle(int id)
        {
            return add(new ShapeCircle(new Point(0, 0), Radius, FillBrush, LineBrush, LineThickness, null, id));
        }

        public ShapePoint AddPoint(int id)
        {
            return add(new ShapePoint(PointTypes.Plus, ShapeText.DEFAULT_SIZE, LineColor, id) { LineThickness = LineThickness });
        }

        /// <summary>
        /// Removes the given number of shapes from the end; false when nothing was removed.
        /// </summary>
        public bool Remove(int count)
        {
            count = System.Math.Min(count, _shapes.Count);
            if (count <= 0)
            {
                return false;
            }
            _shapes.RemoveRange(_shapes.Count - count, count);
            return true;
        }

        public void Clear()
        {
            _shapes.Clear();
        }

        public IEnumerable<IShape> GetList()
        {
            return _shapes;
        }

        /// <summary>The first count shapes.</summary>
        public IEnumerable<IShape> GetList(int count)
        {
            return _shapes.Take(count);
        }

        private T add<T>(T shape) where T : IShape
        {
            _shapes.Add(shape);
            return shape;
        }
    }
}
