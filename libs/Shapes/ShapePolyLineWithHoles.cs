using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    /// <summary>
    /// A filled area: PolyParts[0] is the outer ring, the other parts are holes cut out of it.
    /// </summary>
    public class ShapePolyLineWithHoles : Shape
    {
        public ShapePolyLineWithHoles(List<Point[]> polyParts, double[] fillOpacities, Color lineColor, Brush fill,
            double lineWidth, DashStyle dash, PenLineCap lineCap, string name, int id)
        {
            PolyParts = polyParts;
            FillOpacities = fillOpacities;
            LineColor = lineColor;
            Fill = fill;
            LineWidth = lineWidth;
            Dash = dash;
            EndCap = lineCap;
            ShapeName = name;
            Id = id;
        }


        /// <summary>The outer ring bounds the whole area.</summary>
        public override Rect BoundingBox => PolyParts == null || PolyParts.Count == 0
            ? Rect.Empty
            : Bounds(PolyParts[0]);

        public List<Point[]> PolyParts { get; set; }

        /// <summary>One fill opacity per part.</summary>
        public double[] FillOpacities { get; set; }

        public Color LineColor { get; set; }
        public Brush Fill { get; set; }
        public double LineWidth { get; set; }
        public DashStyle Dash { get; set; }
        public PenLineCap EndCap { get; set; }
    }
}
