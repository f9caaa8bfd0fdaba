/*
 * Fills a diamond inscribed in a square extent of side size centered on the given point.
 */
using System.Drawing;
using System.Windows;
using Point = System.Windows.Point;

namespace TrackMap3D;

public class MyDiamond : MyShape
{
  private Point _center;
  private readonly double _size;
  public MyDiamond(Point center, double size, System.Windows.Media.Color color)
  {
    _center = center;
    _size = size;
    _gdiFillColor = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);

    double halfSize = size / 2.0;

    _xMin = center.X - halfSize;
    _yMin = center.Y - halfSize;
    _xMax = center.X + halfSize;
    _yMax = center.Y + halfSize;
  }

  public override void Draw(Graphics gr, double x0, double y0, double xScale, double yScale)
  {
    float x = (float)((_xMin - x0) * xScale);
    float y = (float)((y0 - _yMax) * yScale);
    float w = (float)(_size * xScale);
    float h = (float)(_size * yScale);

    // Vertices run left-middle, bottom-middle, right-middle, top-middle in pixels. With size 10
    // and scale 1: (x, y+5), (x+5, y+10), (x+10, y+5), (x+5, y).
    PointF[] points =
    {
            new PointF(x, y + h / 2),
            new PointF(x + w / 2, y + h),
            new PointF(x + w, y + h / 2),
            new PointF(x + w / 2, y)
        };

    gr.FillPolygon(GetBrush(GdiActiveFillColor), points);
  }
}
