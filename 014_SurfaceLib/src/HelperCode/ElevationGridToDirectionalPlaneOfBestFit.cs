using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using MapLib;

namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// A plane (or planes per strip and segment) of best fit through a surface, with its slope
    /// taken along a primary compass direction and the secondary direction 90° clockwise of it.
    /// Slopes are in percent, positive where the plane rises towards the direction. The grid is
    /// indexed [column, row], row 0 at the north edge of the envelope.
    /// </summary>
    public class ElevationGridToDirectionalPlaneOfBestFit
    {
        public delegate void ProcessingCompletedHandler(ElevationGridToDirectionalPlaneOfBestFit sender);

        private readonly double[,] _grid;
        private readonly Rect _envelope;
        private readonly double _nullValue;
        private readonly double _pixelSize;

        public ElevationGridToDirectionalPlaneOfBestFit(double[,] grid, Rect envelope, double nullValue, double pixelSize)
        {
            _grid = grid;
            _envelope = envelope;
            _nullValue = nullValue;
            _pixelSize = pixelSize;
        }

        /// <summary>
        /// Raised when a fit has finished, also when it found no plane (the grid is then null).
        /// </summary>
        public event ProcessingCompletedHandler ProcessingCompletededEvent;

        /// <summary>
        /// Anything the caller wants to carry to the completion handler.
        /// </summary>
        public object Tag { get; set; }

        public double[,] DirectionalPlaneOfBestFitGrid { get; private set; }

        public double PrimarySlopeDirection { get; private set; }

        public double PrimaryPercentSlope { get; private set; }

        public double SecondaryPercentSlope { get; private set; }

        /// <summary>
        /// Fits the plane: with UseValue an axis takes the given percent slope, otherwise its
        /// least-squares slope, held within the minimum and maximum when that axis is limited; the
        /// secondary slope may be held to no more than the primary's size. With strips, each strip
        /// of stripWidth along the primary direction gets its own plane by the same rules, and with
        /// a segment length above zero each piece of a strip does. The reported slopes are those of
        /// the single plane over the whole surface.
        /// </summary>
        public void CreateDirectionalPlaneOfBestFitUsingRegression(double primaryDirection,
            DirectionalBestFitMethods primaryBestFitMethod, DirectionalBestFitMethods secondaryBestFitMethod,
            double primaryPercentSlope, double secondaryPercentSlope, bool limitPrimarySlope,
            double primaryPercentSlopeMin, double primaryPercentSlopeMax, bool limitSecondarySlope,
            double secondaryPercentSlopeMin, double secondaryPercentSlopeMax,
            bool secondarySlopeCannotExceedPrimarySlope,
            bool useStrips, double stripWidth, double stripSegmentLength = 0)
        {
            PrimarySlopeDirection = primaryDirection;
            DirectionalPlaneOfBestFitGrid = null;

            double bearing = primaryDirection * Math.PI / 180;
            double sin = Math.Sin(bearing), cos = Math.Cos(bearing);
            int columns = _grid.GetLength(0), rows = _grid.GetLength(1);
            double centreX = _envelope.X + _envelope.Width / 2, centreY = _envelope.Y + _envelope.Height / 2;
            double north = _envelope.Y + _envelope.Height;

            // Each cell: its place along (u) and across (v) the direction, its height and its group.
            var cells = new List<(int x, int y, double u, double v, double z)>();
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    if (_grid[x, y] == _nullValue)
                        continue;
                    double dx = _envelope.X + (x + 0.5) * _pixelSize - centreX;
                    double dy = north - (y + 0.5) * _pixelSize - centreY;
                    cells.Add((x, y, dx * sin + dy * cos, dx * cos - dy * sin, _grid[x, y]));
                }
            }

            Func<List<(double u, double v, double z)>, (double c, double p, double s)?> fit = points =>
                fitConstrained(points, primaryBestFitMethod, secondaryBestFitMethod, primaryPercentSlope / 100, secondaryPercentSlope / 100,
                    limitPrimarySlope, primaryPercentSlopeMin / 100, primaryPercentSlopeMax / 100,
                    limitSecondarySlope, secondaryPercentSlopeMin / 100, secondaryPercentSlopeMax / 100, secondarySlopeCannotExceedPrimarySlope);

            var whole = fit(cells.Select(c => (c.u, c.v, c.z)).ToList());
            if (whole == null)
            {
                ProcessingCompletededEvent?.Invoke(this);
                return;
            }
            PrimaryPercentSlope = 100 * whole.Value.p;
            SecondaryPercentSlope = 100 * whole.Value.s;

            var result = GridHelpers.InitializeGridWithValue(columns, rows, _nullValue);
            bool split = useStrips && stripWidth > 0;
            var groups = cells.GroupBy(c => split
                ? (strip: (long)Math.Floor(c.v / stripWidth), segment: stripSegmentLength > 0 ? (long)Math.Floor(c.u / stripSegmentLength) : 0L)
                : (strip: 0L, segment: 0L));
            foreach (var group in groups)
            {
                var plane = split ? fit(group.Select(c => (c.u, c.v, c.z)).ToList()) ?? whole : whole;
                foreach (var cell in group)
                    result[cell.x, cell.y] = plane.Value.c + plane.Value.p * cell.u + plane.Value.s * cell.v;
            }
            DirectionalPlaneOfBestFitGrid = result;
            ProcessingCompletededEvent?.Invoke(this);
        }

        private static (double c, double p, double s)? fitConstrained(List<(double u, double v, double z)> points,
            DirectionalBestFitMethods primaryMethod, DirectionalBestFitMethods secondaryMethod, double primaryValue, double secondaryValue,
            bool limitPrimary, double primaryMin, double primaryMax, bool limitSecondary, double secondaryMin, double secondaryMax,
            bool secondaryWithinPrimary)
        {
            if (points.Count == 0)
                return null;
            double? p = primaryMethod == DirectionalBestFitMethods.UseValue ? primaryValue : (double?)null;
            double? s = secondaryMethod == DirectionalBestFitMethods.UseValue ? secondaryValue : (double?)null;

            var free = leastSquares(points, p, s);
            if (p == null && limitPrimary && (free.p < primaryMin || free.p > primaryMax))
            {
                p = Math.Min(Math.Max(free.p, primaryMin), primaryMax);
                free = leastSquares(points, p, s);
            }
            double primary = p ?? free.p;
            double secondary = s ?? free.s;
            double held = secondary;
            if (limitSecondary)
                held = Math.Min(Math.Max(held, secondaryMin), secondaryMax);
            if (secondaryWithinPrimary && Math.Abs(held) > Math.Abs(primary))
                held = Math.Sign(held) * Math.Abs(primary);
            if (held != secondary || s != null)
                s = held;
            if (s != null || p != null)
                free = leastSquares(points, p ?? free.p, s ?? free.s);
            return free;
        }

        /// <summary>
        /// z = c + p·u + s·v by least squares, with p and/or s held where given. A direction the
        /// points do not spread along gets slope 0.
        /// </summary>
        private static (double c, double p, double s) leastSquares(List<(double u, double v, double z)> points, double? fixedP, double? fixedS)
        {
            double n = points.Count, mu = 0, mv = 0, mz = 0;
            foreach (var (u, v, z) in points) { mu += u; mv += v; mz += z; }
            mu /= n; mv /= n; mz /= n;
            double suu = 0, svv = 0, suv = 0, suz = 0, svz = 0;
            foreach (var (u, v, z) in points)
            {
                double du = u - mu, dv = v - mv, dz = z - mz;
                suu += du * du; svv += dv * dv; suv += du * dv; suz += du * dz; svz += dv * dz;
            }
            double p, s;
            if (fixedP != null && fixedS != null)
            {
                p = fixedP.Value; s = fixedS.Value;
            }
            else if (fixedP != null)
            {
                p = fixedP.Value;
                s = svv > 1e-12 ? (svz - p * suv) / svv : 0;
            }
            else if (fixedS != null)
            {
                s = fixedS.Value;
                p = suu > 1e-12 ? (suz - s * suv) / suu : 0;
            }
            else
            {
                double det = suu * svv - suv * suv;
                if (Math.Abs(det) > 1e-12 * Math.Max(1, suu * svv))
                {
                    p = (suz * svv - svz * suv) / det;
                    s = (svz * suu - suz * suv) / det;
                }
                else
                {
                    p = suu > 1e-12 ? suz / suu : 0;
                    s = suu > 1e-12 ? 0 : (svv > 1e-12 ? svz / svv : 0);
                }
            }
            return (mz - p * mu - s * mv, p, s);
        }
    }
}
