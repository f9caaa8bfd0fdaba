using System;
using System.Collections.Generic;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// A point with coordinates of a numeric type, mostly a grid cell as Point&lt;int&gt; (X =
    /// column, Y = row). Two points are equal when X and Y are equal.
    /// </summary>
    public class Point<T> : IEquatable<Point<T>> where T : struct
    {
        public Point()
        {
        }

        public Point(T x, T y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Converts each coordinate to T; for whole-number types the coordinate is rounded to the
        /// nearest whole number, e.g. (2.6, 3.2) gives (3, 3).
        /// </summary>
        public Point(System.Windows.Point point)
        {
            X = fromDouble(point.X);
            Y = fromDouble(point.Y);
        }

        public T X { get; set; }

        public T Y { get; set; }

        public System.Windows.Point ToPoint()
        {
            return new System.Windows.Point(Convert.ToDouble(X), Convert.ToDouble(Y));
        }

        private static T fromDouble(double value)
        {
            if (typeof(T) == typeof(double) || typeof(T) == typeof(float) || typeof(T) == typeof(decimal))
                return (T)Convert.ChangeType(value, typeof(T));
            return (T)Convert.ChangeType(Math.Round(value, MidpointRounding.AwayFromZero), typeof(T));
        }

        public bool Equals(Point<T> other)
        {
            if (other is null)
                return false;
            return EqualityComparer<T>.Default.Equals(X, other.X) && EqualityComparer<T>.Default.Equals(Y, other.Y);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Point<T>);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(X, Y);
        }

        public static bool operator ==(Point<T> a, Point<T> b)
        {
            if (a is null)
                return b is null;
            return a.Equals(b);
        }

        public static bool operator !=(Point<T> a, Point<T> b)
        {
            return !(a == b);
        }
    }
}
