/*
 * Draws an axis-aligned rectangle. It is filled with its color or, when the fill alpha is 0, its
 * area is erased to the overlay's transparent color.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Media;

namespace TrackMap3D;

public class MyRectangle : MyShape
{
  Rect _rectangle;

  public MyRectangle(Rect rectangle, System.Windows.Media.Color color)
  {
    _rectangle = rectangle;
    _gdiFillColor = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);

    _xMin = _rectangle.X;
    _xMax = _rectangle.X + _rectangle.Width;
    _yMin = _rectangle.Y;
    _yMax = _rectangle.Y + _rectangle.Height;
  }

  public override void Draw(Graphics gr, double x0, double y0, double xScale, double yScale)
  {
    float x = (float)((_rectangle.X - x0) * xScale);
    // This y is the pixel row of the bottom edge, so drawing starts at y - height. With y0 100, Y
    // 20, Height 30 and yScale 2, y is 160 and height is 60, covering rows 100..160.
    float y = (float)((y0 - _rectangle.Y) * yScale);
    float width = (float)(_rectangle.Width * xScale);
    float height = (float)(_rectangle.Height * yScale);

    if (GdiFillColor.A == 0)
    {
      // Clear replaces pixels rather than blending over them, so clipping to the rectangle first
      // punches a transparent hole there. ResetClip then frees later shapes from that clip.
      gr.Clip = new Region(new RectangleF(x, y - height, width, height));
      gr.Clear(VectorOverlay.COLOR_TRANSPARENT_GDI);
      gr.ResetClip();
    }
    else
      gr.FillRectangle(GetBrush(GdiActiveFillColor), x, y - height, width, height);
  }
}
