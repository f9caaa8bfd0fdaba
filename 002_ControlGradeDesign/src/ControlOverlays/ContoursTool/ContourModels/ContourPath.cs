using System.Collections.Generic;
using System.Windows;
using CommonLib.HelperCode;

namespace ControlOverlays.ContoursTool.ContourModels
{
    /// <summary>
    /// A contour being traced: its points with their design heights, and the same in plan.
    /// </summary>
    public class ContourPath
    {
        public ContourPath(XYZPoint startPoint)
        {
            Add(startPoint);
        }

        public List<XYZPoint> Path { get; } = new List<XYZPoint>();

        public List<Point> Path2D { get; } = new List<Point>();

        public int Count => Path.Count;

        public void Add(XYZPoint point)
        {
            Path.Add(point);
            Path2D.Add(new Point(point.X, point.Y));
        }
    }
}
