/*
 * Fills a polygon over the caller's point list. The list is stored as the same list object, and
 * its extent is computed once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using Point = System.Windows.Point;

namespace TrackMap3D;

public class MyPolygon : MyShape
{
  protected readonly IList<Point> _points;
  private PointF[] _transformedPoints = null;  // points transformed to screen coordinates; Reused between invocations

  public MyPolygon(IList<Point> points, System.Windows.Media.Color color)
  {
    // Two points are accepted; only null or fewer than two points are rejected.
    if (points == null || points.Count < 2)
      throw new ArgumentException("Points list must contain at least two points.", nameof(points));

    _points = points;
    _gdiFillColor = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);

    // get the extent
    _xMin = _points[0].X;
    _xMax = _points[0].X;
    _yMin = _points[0].Y;
    _yMax = _points[0].Y;

    for (int i = 1; i < _points.Count; i++)
    {
      Point p = _points[i];

      if (p.X < _xMin)
        _xMin = p.X;

      if (p.X > _xMax)
        _xMax = p.X;

      if (p.Y < _yMin)
        _yMin = p.Y;

      if (p.Y > _yMax)
        _yMax = p.Y;
    }
  }

  public override void Draw(Graphics gr, double x0, double y0, double xScale, double yScale)
  {
    // The screen-space buffer is sized from the point count at the first draw and reused
    // afterwards; each draw overwrites every entry.
    if (_transformedPoints == null)
      _transformedPoints = new PointF[_points.Count];

    for (int i = 0; i < _points.Count; i++)
    {
      Point p = _points[i];
      _transformedPoints[i].X = (float)((p.X - x0) * xScale);
      // Y is flipped because world y grows upward while pixel rows grow downward from y0.
      _transformedPoints[i].Y = (float)((y0 - p.Y) * yScale);
    }

    gr.FillPolygon(GetBrush(GdiActiveFillColor), _transformedPoints);
  }
}
