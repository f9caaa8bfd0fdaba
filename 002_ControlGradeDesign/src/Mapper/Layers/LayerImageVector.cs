using Mapper.HelperCode;
using Shapes;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Mapper.Layers
{
    /// <summary>
    /// A drawing layer: circles, polygons and lines in UTM drawn straight onto the layer, with no
    /// mouse interaction. Polygons and lines are kept by shape name, so setting one with a name
    /// already held replaces it; the circles are replaced as a set.
    /// </summary>
    public class LayerImageVector : System.Windows.Controls.Canvas, IMapperLayer
    {
        private readonly Dictionary<string, KeyValuePair<ShapePolyLine, bool>> _polygons =
            new Dictionary<string, KeyValuePair<ShapePolyLine, bool>>();
        private readonly Dictionary<string, ShapeLine> _lines = new Dictionary<string, ShapeLine>();
        private List<ShapeCircle> _circles = new List<ShapeCircle>();
        private CoordConverter _coordConverter;

        public LayerImageVector(string name)
        {
            LayerName = name;
            // Drawings are shown only; clicks pass through to the map.
            IsHitTestVisible = false;
        }

        public string LayerName { get; set; }

        public double UpHeading { get; set; }

        public Rect ViewCoordinatesReal { get; private set; } = Rect.Empty;

        /// <summary>The UTM extent of everything drawn, or Rect.Empty when nothing is.</summary>
        public Rect Envelope
        {
            get
            {
                var envelope = Rect.Empty;
                foreach (var circle in _circles)
                {
                    envelope.Union(circle.BoundingBox);
                }
                foreach (var polygon in _polygons.Values)
                {
                    envelope.Union(polygon.Key.BoundingBox);
                }
                foreach (var line in _lines.Values)
                {
                    envelope.Union(line.BoundingBox);
                }
                return envelope;
            }
        }

        public void SetCircles(List<ShapeCircle> circles)
        {
            _circles = circles ?? new List<ShapeCircle>();
        }

        /// <summary>Draws the polyline as a closed ring, filled in its line colour when filled is set.</summary>
        public void SetPolygonFromPolyLine(ShapePolyLine polyLine, bool filled)
        {
            _polygons[polyLine.ShapeName ?? string.Empty] = new KeyValuePair<ShapePolyLine, bool>(polyLine, filled);
        }

        public void SetLine(ShapeLine line)
        {
            _lines[line.ShapeName ?? string.Empty] = line;
        }

        /// <summary>
        /// Sets the view and the layer's pixel size and redraws. Every redraw draws all shapes, so
        /// fullRedraw changes nothing.
        /// </summary>
        public void Update(Rect viewCoordinatesReal, double upHeading, Size pixelSize, bool fullRedraw = true)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            _coordConverter = viewCoordinatesReal.IsEmpty
                ? null
                : new CoordConverter(new Rect(0, 0, pixelSize.Width, pixelSize.Height), viewCoordinatesReal, upHeading);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (_coordConverter == null)
            {
                return;
            }

            foreach (var polygon in _polygons.Values)
            {
                var shape = polygon.Key;
                if (shape.Points == null || shape.Points.Length < 2)
                {
                    continue;
                }
                var points = _coordConverter.LineToScreenPoints(shape.Points.ToList()).ToList();
                var geometry = new StreamGeometry();
                using (var ctx = geometry.Open())
                {
                    ctx.BeginFigure(points[0], polygon.Value, true);
                    ctx.PolyLineTo(points.Skip(1).ToList(), true, true);
                }
                // A filled polygon is shaded in its line colour, a third opaque, so what lies
                // under it still shows.
                var fill = polygon.Value ? new SolidColorBrush(shape.LineColor) { Opacity = 1.0 / 3 } : null;
                dc.DrawGeometry(fill, pen(shape.LineColor, shape.LineWidth, shape.Dash, shape.EndCap), geometry);
            }

            foreach (var line in _lines.Values)
            {
                dc.DrawLine(pen(line.LineColor, line.LineWidth, line.Dash, line.EndCap),
                    _coordConverter.RealToPixel_Point(line.StartPoint), _coordConverter.RealToPixel_Point(line.EndPoint));
            }

            foreach (var circle in _circles)
            {
                double radius = circle.RadiusIsUtm
                    ? _coordConverter.RealToPixel_Size(new Size(circle.Radius, circle.Radius)).Width
                    : circle.Radius;
                var boundary = circle.BoundaryBrush == null ? null : new Pen(circle.BoundaryBrush, circle.BoundaryWidth);
                dc.DrawEllipse(circle.FillBrush, boundary, _coordConverter.RealToPixel_Point(circle.Center), radius, radius);
            }
        }

        private static Pen pen(Color color, double width, DashStyle dash, PenLineCap cap)
        {
            return new Pen(new SolidColorBrush(color), width)
            {
                DashStyle = dash ?? DashStyles.Solid,
                StartLineCap = cap,
                EndLineCap = cap
            };
        }
    }
}
