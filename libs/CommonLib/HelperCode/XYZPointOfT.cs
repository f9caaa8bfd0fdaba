namespace CommonLib.HelperCode
{
    /// <summary>
    /// A 3-D point with coordinates of a numeric type; Z is 0 unless given.
    /// </summary>
    public class XYZPoint<T> where T : struct
    {
        public XYZPoint(T x, T y)
        {
            X = x;
            Y = y;
        }

        public XYZPoint(T x, T y, T z) : this(x, y)
        {
            Z = z;
        }

        public T X { get; set; }

        public T Y { get; set; }

        public T Z { get; set; }

        /// <summary>
        /// The point's X and Y.
        /// </summary>
        public System.Windows.Point ToPoint()
        {
            return new System.Windows.Point(System.Convert.ToDouble(X), System.Convert.ToDouble(Y));
        }
    }
}
