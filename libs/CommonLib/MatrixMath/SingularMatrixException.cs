using System;

namespace CommonLib.MatrixMath
{
    /// <summary>
    /// Thrown when a system of equations has no single solution because its matrix is singular.
    /// </summary>
    public class SingularMatrixException : Exception
    {
        public SingularMatrixException() : base("The matrix is singular.")
        {
        }

        public SingularMatrixException(string message) : base(message)
        {
        }
    }
}
