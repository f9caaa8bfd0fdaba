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

        /// <summary>
        /// The point 0, 0, 0.
        /// </summary>
        public XYZPoint() : this(0, 0, 0)
        {
        }

        /// <summary>
        /// A point on the ground plane: Z is 0.
        /// </summary>
        public XYZPoint(double x, double y) : this(x, y, 0)
        {
        }

        public XYZPoint(XYZPoint<double> point) : this(point.X, point.Y, point.Z)
        {
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        /// <summary>
        /// False when the point was read without an elevation, so Z is only a placeholder.
        /// </summary>
        public bool HasZ { get; set; } = true;

        private System.Collections.Generic.Dictionary<string, object> _exports;

        /// <summary>
        /// Named values carried with the point, e.g. "Name" from an imported file.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Generic.Dictionary<string, object> Exports => _exports ??= new System.Collections.Generic.Dictionary<string, object>();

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

        public System.Windows.Media.Media3D.Point3D ToPoint3D()
        {
            return new System.Windows.Media.Media3D.Point3D(X, Y, Z);
        }

        /// <summary>
        /// The point in plan (X and Y).
        /// </summary>
        public static explicit operator Point(XYZPoint point)
        {
            return point.ToPoint();
        }
    }
}
