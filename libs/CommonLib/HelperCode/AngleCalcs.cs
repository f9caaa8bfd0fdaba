using System;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Arithmetic on angles in degrees.
    /// </summary>
    public static class AngleCalcs
    {
        /// <summary>
        /// Direction of the vector from one point to another, in degrees counter-clockwise from the
        /// X axis (east), in (-180, 180].
        /// </summary>
        public static double GetVectorDirectionsInDegree(Point from, Point to)
        {
            return Math.Atan2(to.Y - from.Y, to.X - from.X) * 180 / Math.PI;
        }

        /// <summary>
        /// The angle brought into [0, 360), e.g. -90 becomes 270 and 360 becomes 0.
        /// </summary>
        public static double NormalizeAngle0To360(this double angle)
        {
            angle %= 360;
            return angle < 0 ? angle + 360 : angle;
        }

        /// <summary>
        /// The sum of two angles brought into [0, 360), e.g. 350 + 20 gives 10.
        /// </summary>
        public static double AngleAdd(this double angle, double addition)
        {
            return NormalizeAngle0To360(angle + addition);
        }

        /// <summary>
        /// The turn from angle1 to angle2, in (-180, 180]: positive clockwise. E.g. from 350 to 10
        /// is 20, from 10 to 350 is -20.
        /// </summary>
        public static double DifferenceBetweenAngles(double angle1, double angle2)
        {
            double difference = (angle2 - angle1) % 360;
            if (difference <= -180)
                difference += 360;
            else if (difference > 180)
                difference -= 360;
            return difference;
        }
    }
}
