/*
 * Shared definitions for the map view: a shape contract with bounds, clipping, drawing through a
 * GDI+ Graphics with offset and scale, colours and selection, plus enums naming interaction modes,
 * mouse buttons and actions, scrolling, 2D or 3D display and texture creation.
 */
using System.Windows.Media;
using System.Windows;
using System.Drawing;
using Color = System.Windows.Media.Color;

namespace TrackMap3D
{
    public interface IShape
    {
        Rect Extent { get; }
        bool Clip(double xMin, double yMin, double xMax, double yMax);
        void Draw(Graphics gr, double x0, double y0, double xScale, double yScale);
        Color Color { get; set; }
        Color SelectedColor { get; set; }
        bool IsSelected { get; set; }
        object Tag { get; set; }
    }

    public enum InteractionModes
    {
        None, ZoomIn, ZoomOut, Pan, Selection, SelectRectangleArea, SelectCircleArea, SelectLassoArea, MeasureDistance, MeasureArea, EditLine, EditPointLabel
    }

    public enum MouseButtons { Left, Right, Middle };

    public enum MouseActions
    {
        NoAction, Pan2d, Selection, Rotate, Tilt, DrawRectangle, DrawCircle, DrawLine, DrawPolygon, MoveNode, PointLabel
    }

    public enum ScrollModes
    {
        NoScroll, ScrollCentered, ScrollCenteredHeadingUp, ScrollEdge
    }
    public enum DisplayModes
    {
        TwoD, ThreeD
    }
    public enum CreateTextureOptions
    {
        Automatically, Manually
    }
}
