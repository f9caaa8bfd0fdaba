/*
 * Draws one straight segment. Its extent is the endpoints' bounding box padded by half the line
 * width on every side, so clipping keeps segments whose stroke reaches into view.
 */
using System.Drawing;
using System.Windows;
using Point = System.Windows.Point;

namespace TrackMap3D;

public class MyLine : MyShape
{
  private Point _start;
  private Point _end;
  public MyLine(Point start, Point end, System.Windows.Media.Color color, double width)
  {
    Width = width;
    _gdiFillColor = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
    SetPoints(start, end);
  }

  public double Width { get; set; }
  public void SetPoints(Point start, Point end)
  {
    _start = start;
    _end = end;
    // Example: start (0,0), end (10,-4) and width 2 give half-width 1, so the extent is x -1..11
    // and y -5..1. Changing Width later does not update the extent until SetPoints runs again.
    double width = Width / 2;
    if (start.X <= end.X)
    {
      _xMin = start.X - width;
      _xMax = end.X + width;
    }
    else
    {
      _xMin = end.X - width;
      _xMax = start.X + width;
    }

    if (start.Y <= end.Y)
    {
      _yMin = start.Y - width;
      _yMax = end.Y + width;
    }
    else
    {
      _yMin = end.Y - width;
      _yMax = start.Y + width;
    }
  }

  public override void Draw(Graphics gr, double x0, double y0, double xScale, double yScale)
  {
    // The stroke width scales with xScale only; yScale plays no part in it.
    float width = (float)(Width * xScale);
    Pen pen = GetGdiPen(GdiActiveFillColor, width);
    Draw(gr, x0, y0, xScale, yScale, pen);
  }

  /// <summary>
  /// This overload lets a caller supply its own pen instead of the cached one.
  /// </summary>
  public void Draw(Graphics gr, double x0, double y0, double xScale, double yScale, Pen pen)
  {
    // Because width is 0 here, the half-width offsets below subtract nothing.
    double width = 0;

    float sx = (float)((_start.X - x0) * xScale - width / 2);
    float sy = (float)((y0 - _start.Y) * yScale - width / 2);
    float ex = (float)((_end.X - x0) * xScale - width / 2);
    float ey = (float)((y0 - _end.Y) * yScale - width / 2);

    gr.DrawLine(pen, sx, sy, ex, ey);
  }
}
