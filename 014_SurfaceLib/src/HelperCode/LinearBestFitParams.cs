using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// A straight line y = Slope * x + Intercept, with the mean x of the data it was fitted to.
    /// </summary>
    public class LinearBestFitParams
    {
        public LinearBestFitParams(double slope, double intercept, double meanX)
        {
            Slope = slope;
            Intercept = intercept;
            MeanX = meanX;
        }

        /// <summary>
        /// Least-squares line of the points' heights (Z) against the value xOf picks from each
        /// point. When all x are equal the line is flat at the mean height.
        /// </summary>
        public LinearBestFitParams(IEnumerable<Point3D> points, Func<Point3D, double> xOf)
        {
            double n = 0, sumX = 0, sumZ = 0;
            foreach (var point in points)
            {
                n++;
                sumX += xOf(point);
                sumZ += point.Z;
            }
            if (n == 0)
                throw new ArgumentException("A line can't be fitted to no points.", nameof(points));

            double meanX = sumX / n;
            double meanZ = sumZ / n;
            double sxx = 0, sxz = 0;
            foreach (var point in points)
            {
                double dx = xOf(point) - meanX;
                sxx += dx * dx;
                sxz += dx * (point.Z - meanZ);
            }

            Slope = sxx > 0 ? sxz / sxx : 0;
            Intercept = meanZ - Slope * meanX;
            MeanX = meanX;
        }

        public double Slope { get; set; }

        public double Intercept { get; set; }

        public double MeanX { get; set; }

        public double GetY(double x)
        {
            return Slope * x + Intercept;
        }
    }
}
