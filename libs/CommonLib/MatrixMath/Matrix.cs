/*
 * Holds a dense grid of doubles and offers transpose, product and Gauss-Jordan inverse, each
 * returning a new matrix without changing its inputs. The double[] conversions let a vector enter
 * Multiply as one column and come back, so A x = b can be solved as Multiply(A.Invert(),
 * (Matrix)b) cast to double[].
 */
using System;

namespace CommonLib.MatrixMath
{
    /// <summary>
    /// A dense matrix of doubles, indexed [row, column]. A double[] converts to and from a matrix
    /// of one column.
    /// </summary>
    public class Matrix
    {
        private readonly double[,] _values;

        public Matrix(int rowCount, int columnCount)
        {
            _values = new double[rowCount, columnCount];
        }

        public int RowCount => _values.GetLength(0);

        public int ColumnCount => _values.GetLength(1);

        public double this[int row, int column]
        {
            get { return _values[row, column]; }
            set { _values[row, column] = value; }
        }

        public Matrix Transpose()
        {
            // Dimensions swap: a 2×3 matrix gives a 3×2 one, with [i, j] landing at [j, i].
            var result = new Matrix(ColumnCount, RowCount);
            for (int i = 0; i < RowCount; i++)
                for (int j = 0; j < ColumnCount; j++)
                    result[j, i] = this[i, j];
            return result;
        }

        /// <summary>
        /// The inverse, by Gauss-Jordan elimination with partial pivoting. Throws
        /// SingularMatrixException when the matrix is not square or has no inverse.
        /// </summary>
        public Matrix Invert()
        {
            int n = RowCount;
            if (n != ColumnCount)
                throw new SingularMatrixException("Only a square matrix can be inverted.");

            // Elimination runs on a copy, leaving this matrix intact; the same row operations
            // applied to the identity turn it into the inverse.
            var work = (double[,])_values.Clone();
            var inverse = new Matrix(n, n);
            for (int i = 0; i < n; i++)
                inverse[i, i] = 1;

            for (int column = 0; column < n; column++)
            {
                // Partial pivoting takes the row at or below the diagonal with the largest
                // absolute value in this column; for example, a column of 0, 3, -5 picks the -5
                // row.
                int pivot = column;
                for (int row = column + 1; row < n; row++)
                {
                    if (Math.Abs(work[row, column]) > Math.Abs(work[pivot, column]))
                        pivot = row;
                }
                // An exact zero means no remaining row can supply a pivot, so the matrix has no
                // inverse.
                if (work[pivot, column] == 0)
                    throw new SingularMatrixException();

                // Rows are swapped in both arrays to keep the identity side in step.
                if (pivot != column)
                {
                    for (int j = 0; j < n; j++)
                    {
                        (work[pivot, j], work[column, j]) = (work[column, j], work[pivot, j]);
                        (inverse[pivot, j], inverse[column, j]) = (inverse[column, j], inverse[pivot, j]);
                    }
                }

                // The pivot is read before the loop, which overwrites work[column, column] with 1.
                double divisor = work[column, column];
                for (int j = 0; j < n; j++)
                {
                    work[column, j] /= divisor;
                    inverse[column, j] /= divisor;
                }

                // Subtracting factor times the pivot row clears this column in every other row;
                // rows already zero there are skipped.
                for (int row = 0; row < n; row++)
                {
                    if (row == column)
                        continue;
                    double factor = work[row, column];
                    if (factor == 0)
                        continue;
                    for (int j = 0; j < n; j++)
                    {
                        work[row, j] -= factor * work[column, j];
                        inverse[row, j] -= factor * inverse[column, j];
                    }
                }
            }
            return inverse;
        }

        public static Matrix Multiply(Matrix a, Matrix b)
        {
            // An m×n matrix times an n×p one gives m×p, each cell being a row of a dotted with a
            // column of b.
            if (a.ColumnCount != b.RowCount)
                throw new ArgumentException("The first matrix must have as many columns as the second has rows.");
            var result = new Matrix(a.RowCount, b.ColumnCount);
            for (int i = 0; i < a.RowCount; i++)
            {
                for (int j = 0; j < b.ColumnCount; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < a.ColumnCount; k++)
                        sum += a[i, k] * b[k, j];
                    result[i, j] = sum;
                }
            }
            return result;
        }

        /// <summary>
        /// Each element becomes one row of an n×1 column.
        /// </summary>
        public static explicit operator Matrix(double[] column)
        {
            var result = new Matrix(column.Length, 1);
            for (int i = 0; i < column.Length; i++)
                result[i, 0] = column[i];
            return result;
        }

        /// <summary>
        /// Only a matrix of one column converts.
        /// </summary>
        public static explicit operator double[](Matrix matrix)
        {
            if (matrix.ColumnCount != 1)
                throw new InvalidCastException("Only a matrix of one column converts to an array.");
            var result = new double[matrix.RowCount];
            for (int i = 0; i < result.Length; i++)
                result[i] = matrix[i, 0];
            return result;
        }
    }
}
