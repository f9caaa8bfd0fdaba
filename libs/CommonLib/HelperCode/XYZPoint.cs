using System;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// A 3-D point. Two points are equal when X, Y and Z are all equal.
    /// </summary>
    public class XYZPoint : IEquatable<XYZPoint>
    {
        public XYZPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public bool Equals(XYZPoint other)
        {
            if (other is null)
                return false;
            return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as XYZPoint);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(X, Y, Z);
        }

        public XYZPoint(Point point, double z = 0) : this(point.X, point.Y, z)
        {
        }

        public Point ToPoint()
        {
            return new Point(X, Y);
        }
    }
}
