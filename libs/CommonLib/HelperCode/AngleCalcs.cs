namespace CommonLib.HelperCode
{
    /// <summary>
    /// Arithmetic on angles in degrees.
    /// </summary>
    public static class AngleCalcs
    {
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
