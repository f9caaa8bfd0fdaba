using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;

namespace ControlOverlays.ContoursTool.ContourModels
{
    /// <summary>
    /// Distances along a contour as the user gives them (metres from where the contour starts on
    /// its start line, positive along its right side, negative along its left) against distances
    /// along its sweep line (from the sweep line's start; see Contour.GetPath).
    /// </summary>
    public static class ContourSweepDistance
    {
        /// <summary>
        /// The distance along the sweep line of a distance along the contour.
        /// </summary>
        public static double Convert(Contour contour, bool isUphill, double contourDistance)
        {
            var (left, right) = sideLengths(contour);
            return isUphill ? right - contourDistance : left + contourDistance;
        }

        /// <summary>
        /// The distance along the contour of a distance along its sweep line.
        /// </summary>
        public static double ConvertBack(Contour contour, bool isUphill, double sweepDistance)
        {
            var (left, right) = sideLengths(contour);
            return isUphill ? right - sweepDistance : sweepDistance - left;
        }

        private static (double left, double right) sideLengths(Contour contour)
        {
            return (length(contour?.PathLeft), length(contour?.PathRight));
        }

        private static double length(List<XYZPoint> path)
        {
            return path == null ? 0 : path.Select(p => new Point(p.X, p.Y)).ToList().Length();
        }
    }
}
