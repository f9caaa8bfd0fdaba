/*
 * Builds a filled triangle: the apex lies height/2 along +x from the center, and a base of length
 * width lies height/2 behind it. All three points are then passed through RotateAroundPoint about
 * the center by angle. Before rotation, center (0,0) with width 2 and height 4 gives (2,0),
 * (-2,-1) and (-2,1).
 */
using System.Collections.Generic;
using System.Windows;
using CommonLib.HelperCode;

namespace TrackMap3D;

public class MyTriangle : MyPolygon
{
  public MyTriangle(Point center, double width, double height, double angle, System.Windows.Media.Color fillColor)
      : base(new List<Point>
      {
                    new Point(center.X + height / 2.0, center.Y).RotateAroundPoint(center, angle),
                    new Point(center.X - height / 2.0, center.Y - width / 2.0).RotateAroundPoint(center, angle),
                    new Point(center.X - height / 2.0, center.Y + width / 2.0).RotateAroundPoint(center, angle)
      }, fillColor)
  {

  }
}
