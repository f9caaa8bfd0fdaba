/*
 * Strokes an open path through a copy of the given points. The extent is padded by half the line
 * width so clipping accounts for stroke thickness. Draw reuses one screen-coordinate buffer and a
 * cached pen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using Point = System.Windows.Point;

namespace TrackMap3D;

public class MyPolyline : MyShape
{
  private readonly List<Point> _points;
  private PointF[] _transformedPoints = null;  // points transformed to screen coordinates; Reused between invocations

  private readonly double _width;

  /// <summary>
  /// Create a polyline from Points.
  /// </summary>
  /// <param name="points">List of XY pairs.</param>
  /// <param name="color">Color of the line.</param>
  /// <param name="width">Width of the line.</param>
  public MyPolyline(IEnumerable<Point> points, System.Windows.Media.Color color, double width)
  {
    // Skip(1).Any() confirms at least two points without counting the whole sequence.
    if (points == null || points.Skip(1)?.Any() != true)
      throw new ArgumentException("Points list must contain at least two points.", nameof(points));

    // The points are copied, so later changes to the caller's sequence do not move the line or
    // stale its extent.
    _points = points.ToList();
    _width = width;
    _gdiFillColor = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);

    // get the extent
    _xMin = _points.First().X;
    _xMax = _points.First().X;
    _yMin = _points.First().Y;
    _yMax = _points.First().Y;

    // Revisiting the first point is harmless because it already seeded the min and max values.
    foreach (Point p in _points)
    {
      if (p.X < _xMin)
        _xMin = p.X;

      if (p.X > _xMax)
        _xMax = p.X;

      if (p.Y < _yMin)
        _yMin = p.Y;

      if (p.Y > _yMax)
        _yMax = p.Y;
    }

    // Example: points (0,0) and (4,3) with width 2 give the extent x -1..5 and y -1..4.
    double width2 = width / 2.0;

    _xMin -= width2;
    _xMax += width2;
    _yMin -= width2;
    _yMax += width2;
  }

  public override void Draw(Graphics gr, double x0, double y0, double xScale, double yScale)
  {
    if (_transformedPoints == null)
      _transformedPoints = new PointF[_points.Count];

    for (int i = 0; i < _points.Count; i++)
    {
      Point p = _points[i];

      _transformedPoints[i].X = (float)((p.X - x0) * xScale);
      _transformedPoints[i].Y = (float)((y0 - p.Y) * yScale);
    }

    // As with MyLine, the stroke width scales only by xScale.
    float width = (float)(_width * xScale);
    Pen pen = GetGdiPen(GdiActiveFillColor, width);

    // DrawLines joins consecutive points and leaves the path open rather than closing it.
    gr.DrawLines(pen, _transformedPoints);
  }
}
