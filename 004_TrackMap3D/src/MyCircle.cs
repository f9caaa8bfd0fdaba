/*
 * Draws a circular marker whose extent is a square of side size around the center. It is filled
 * with the fill color and, when built with a border, outlined with a solid or dashed pen. Draw
 * maps world coordinates to pixels with y flipped.
 */
using System.Drawing.Drawing2D;
using System.Windows;

namespace TrackMap3D;

public class MyCircle : MyShape
{
  protected System.Drawing.Color _gdiBorderColor;

  private readonly double _size;

  protected System.Drawing.Color GdiBorderColor { get => _gdiBorderColor; set => _gdiBorderColor = value; }
  public DashStyle DashStyle { get; set; }
  public float BorderThickness { get; private set; }

  // init
  public MyCircle(Point center, double size, System.Windows.Media.Color fillColor)
  {
    _size = size;
    _gdiFillColor = System.Drawing.Color.FromArgb(fillColor.A, fillColor.R, fillColor.G, fillColor.B);

    double radius = size / 2;

    _xMin = center.X - radius;
    _yMin = center.Y - radius;
    _xMax = center.X + radius;
    _yMax = center.Y + radius;
  }

  // Used for markers with transparency, no transparency allowed for lines
  public MyCircle(Point center, double size, System.Windows.Media.Color fillColor, System.Windows.Media.Color borderColor, float borderThickness, DashStyle dashStyle = DashStyle.Solid)
      : this(center, size, fillColor)
  {
    if (borderThickness < 0)
      throw new System.ArgumentOutOfRangeException(nameof(borderThickness), borderThickness, "Border thickness was less than 0");

    _gdiBorderColor = System.Drawing.Color.FromArgb(borderColor.A, borderColor.R, borderColor.G, borderColor.B);
    BorderThickness = borderThickness;
    DashStyle = dashStyle;
  }

  public override void Draw(System.Drawing.Graphics gr, double x0, double y0, double xScale, double yScale)
  {
    float x = (float)((_xMin - x0) * xScale);
    // Screen y grows downward, so the top pixel row comes from the world maximum _yMax measured
    // down from the top y0.
    float y = (float)((y0 - _yMax) * yScale);
    float w = (float)(_size * xScale);
    float h = (float)(_size * yScale);


    // The alpha check uses the unselected fill color, so a transparent circle stays unfilled even
    // when selected.
    if (GdiFillColor.A != 0)
      gr.FillEllipse(GetBrush(GdiActiveFillColor), x, y, w, h);

    // The three-argument constructor leaves BorderThickness at 0, which skips the outline.
    if (BorderThickness != 0)
    {
      // The pen comes from the shared cache, so setting DashStyle here changes it for every user
      // of that color and width. The next call returns the same pen through the cache's last-used
      // shortcut.
      GetPen(GdiBorderColor, BorderThickness).DashStyle = DashStyle;
      gr.DrawEllipse(GetPen(GdiBorderColor, BorderThickness), x, y, w, h);
    }
  }
}
