using System;
using System.Windows;
using System.Windows.Media.Media3D;

namespace CommonLib.Comms
{
    /// <summary>
    /// A machine's position (UTM and height) with its heading in compass degrees (0 north, 90
    /// east) and the direction it travels. The heading is the direction of travel, so a machine
    /// going backwards faces the other way. The default value stands for "no position yet".
    /// </summary>
    public struct Point3DAndHeading : IEquatable<Point3DAndHeading>
    {
        public Point3DAndHeading(double x, double y, double z, double heading, TravelDirections travelDirection, TravelDirections lastDirection)
        {
            X = x;
            Y = y;
            Z = z;
            Heading = heading;
            TravelDirection = travelDirection;
            LastDirection = lastDirection;
        }

        public Point3DAndHeading(Point point, double z, double heading, TravelDirections travelDirection, TravelDirections lastDirection)
            : this(point.X, point.Y, z, heading, travelDirection, lastDirection)
        {
        }

        /// <summary>
        /// A position at height 0.
        /// </summary>
        public Point3DAndHeading(Point point, double heading, TravelDirections travelDirection, TravelDirections lastDirection)
            : this(point.X, point.Y, 0, heading, travelDirection, lastDirection)
        {
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; set; }

        /// <summary>
        /// Direction of travel in compass degrees.
        /// </summary>
        public double Heading { get; }

        public TravelDirections TravelDirection { get; }

        /// <summary>
        /// The direction travelled before the current one.
        /// </summary>
        public TravelDirections LastDirection { get; }

        /// <summary>
        /// The compass direction the machine faces: the heading, turned round (0 to 360) when it
        /// travels backwards.
        /// </summary>
        public double Facing => TravelDirection == TravelDirections.Backwards
            ? (((Heading + 180) % 360) + 360) % 360
            : Heading;

        public Point ToPoint() => new Point(X, Y);

        public static explicit operator Point(Point3DAndHeading position) => position.ToPoint();

        public static explicit operator Point3D(Point3DAndHeading position) => new Point3D(position.X, position.Y, position.Z);

        public bool Equals(Point3DAndHeading other)
        {
            return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z) && Heading.Equals(other.Heading) &&
                   TravelDirection == other.TravelDirection && LastDirection == other.LastDirection;
        }

        public override bool Equals(object obj) => obj is Point3DAndHeading other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(X, Y, Z, Heading, TravelDirection, LastDirection);

        public static bool operator ==(Point3DAndHeading left, Point3DAndHeading right) => left.Equals(right);

        public static bool operator !=(Point3DAndHeading left, Point3DAndHeading right) => !left.Equals(right);

        public override string ToString() => $"{X}, {Y}, {Z}, {Heading}";
    }
}
