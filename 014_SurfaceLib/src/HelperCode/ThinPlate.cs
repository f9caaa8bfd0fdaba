/*
 * Fits a radial-basis interpolant to scattered values and evaluates it at new points. Compile must
 * run first. It stores the control points and builds the (n+3)-square system [K P; P^T 0], where K
 * holds kernel values between every pair of centres and P holds the affine terms [1, x, y]. It
 * then solves that system into n kernel weights followed by three affine coefficients. GetValue
 * and GetValues add up the weighted kernels to each centre plus the affine part, using the kernel
 * kind chosen in Compile.
 */
using CommonLib;
using System;
using System.Windows;
using MatrixMath = CommonLib.MatrixMath;

namespace SurfaceLib.HelperCode
{
    public class ThinPlate
    {
        private Point[] _centers;
        /// <summary>
        /// Holds n kernel weights, then the constant, X and Y coefficients.
        /// </summary>
        private double[] _ws;
        /// <summary>
        /// Holds the control values followed by three zeros.
        /// </summary>
        private double[] _ys;
        private RadialBasisFunctions _rbf;

        /// <summary>
        /// Calculate the values associated with the control points.
        /// </summary>
        /// <param name="controlPoints">The control points</param>
        /// <param name="values">The values of each control point</param>
        public void Compile(Point[] controlPoints, double[] values, RadialBasisFunctions radialBasisFunction)
        {
            _rbf = radialBasisFunction;
            if(controlPoints.Length != values.Length) { throw new Exception("There was a length mismatch with the controls points for warping"); }
            if(controlPoints.Length == 0) { throw new Exception("There must be control points!"); }
            try
            {
                _centers = controlPoints;
                // The three trailing zeros, matched with the P^T rows of L, force the weights to
                // sum to zero and to have zero first moments in X and Y.
                _ys = new double[values.Length + 3];
                Array.Copy(values, _ys, values.Length);

                double[] ps = new double[3];
                MatrixMath.Matrix P = new MatrixMath.Matrix(_centers.Length, 3);
                double[] row = new double[_centers.Length + ps.Length];
                // The lower-right 3x3 block of L is never written here.
                MatrixMath.Matrix L = new MatrixMath.Matrix(_centers.Length + 3, row.Length);

                for (int i = 0; i < _centers.Length; i++)
                {
                    row = new double[_centers.Length + ps.Length];
                    ps = new double[3];
                    ps[0] = 1;
                    ps[1] = _centers[i].X;
                    ps[2] = _centers[i].Y;

                    for (int j = 0; j < _centers.Length; j++)
                    {
                        // Two identical control points produce identical rows, so L then cannot be
                        // inverted.
                        row[j] = kernel(_centers[i], _centers[j], _rbf);
                    }

                    for (int j=0; j<ps.Length; j++)
                    {
                        P[i, j] = ps[j];
                    }

                    Array.Copy(ps, 0, row, _centers.Length, ps.Length);

                    for(int j=0; j<row.Length; j++)
                    {
                        L[i, j] = row[j];
                    }
                }


                MatrixMath.Matrix PT = P.Transpose();

                // Copies P transposed into the three rows below the kernel rows.
                for(int i = 0; i<PT.RowCount; i++)
                {
                    for(int j=0; j<PT.ColumnCount; j++)
                    {
                        L[_centers.Length + i, j] = PT[i, j];
                    }
                }
                _ws = solve(_ys, L);
                Console.WriteLine(_ws);
            }
            catch(Exception e)
            {
                // Records the exception, then rethrows it with the original stack trace.
                Telemetry.TrackException(e);
                Console.WriteLine(e.Message);
                throw;
            }
            
        }

        /// <summary>
        /// Solves by inverting the whole matrix and multiplying the inverse by b, which costs time
        /// cubic in n+3.
        /// </summary>
        private double[] solve(double[] b, MatrixMath.Matrix x)
        {
            x=x.Invert();
            return (double[])MatrixMath.Matrix.Multiply(x, (MatrixMath.Matrix)b);
        }

        /// <summary>
        /// Returns the value of warping for a point
        /// </summary>
        /// <param name="point">The point.</param>
        /// <returns>System.Double.</returns>
        public double GetValue(Point point)
        {
            double val = 0;
            int i = 0;

            //Valuate at the coordinate
            for (i = 0; i < _centers.Length; i++)
            {
                val += _ws[i] * kernel(point, _centers[i], _rbf);
            }

            // With 3 centres, _ws[3] is the constant, _ws[4] multiplies X and _ws[5] multiplies Y.
            val += _ws[_centers.Length];
            val += point.X * _ws[_centers.Length+1];
            val += point.Y* _ws[_centers.Length+2];

            return val;
        }

        public double[] GetValues(Point[] points)
        {
            return System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(points, p => GetValue(p)));
        }

        /// <summary>
        /// Every kernel receives the squared distance. A value outside the three enum cases gives 0
        /// for every pair.
        /// </summary>
        private double kernel(Point pnt1, Point pnt2, RadialBasisFunctions radialBasisFunction)
        {
            double r = distance2(pnt1, pnt2);

            switch (radialBasisFunction)
            {
                case RadialBasisFunctions.r2logr:
                    return kernel_r2logr(pnt1, pnt2, r);
                case RadialBasisFunctions.r2logr2:
                    return kernel_r2logr2(pnt1, pnt2, r);
                case RadialBasisFunctions.r2logrminus1:
                    return kernel_r2logrminus1(pnt1, pnt2, r);
                default:
                    return 0;
            }
        }

        private double kernel_r2logr(Point pnt1, Point pnt2, double r2)
        {
            // Zero distance returns 0, the limit of the kernel, which avoids taking log(0). With
            // r2 = 4 this kernel gives 4 ln 2 ≈ 2.77, r2logr2 gives 4 ln 4 ≈ 5.55 (exactly twice
            // as much), and r2logrminus1 gives 4(ln 2 - 1) ≈ -1.23.
            if (r2 == 0)
                return 0;
            return r2 * Math.Log(Math.Sqrt(r2));
        }

        private double kernel_r2logr2(Point pnt1, Point pnt2, double r2)
        {
            if (r2 == 0)
                return 0;
            return r2 * Math.Log(r2);
        }

        private double kernel_r2logrminus1(Point pnt1, Point pnt2, double r2)
        {
            if (r2 == 0)
                return 0;
            return r2 * (Math.Log(Math.Sqrt(r2)) - 1);
        }

        private double distance(Point point1, Point point2)
        {
            return Math.Sqrt(distance2(point1, point2));
        }

        private double distance2(Point point1, Point point2)
        {
            return ((point1.X - point2.X) * (point1.X - point2.X)) + ((point1.Y - point2.Y) * (point1.Y - point2.Y));
        }
    }

    /// <summary>
    /// Enum RadialBasisFunctions
    /// </summary>
    public enum RadialBasisFunctions
    {
        /// <summary>
        /// The r2logr
        /// </summary>
        r2logr,
        /// <summary>
        /// The r2logr2
        /// </summary>
        r2logr2,
        /// <summary>
        /// The r2logrminus1
        /// </summary>
        r2logrminus1
    }
}
