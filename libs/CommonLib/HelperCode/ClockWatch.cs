namespace CommonLib.HelperCode
{
    /// <summary>
    /// The clock watch that dated licences depend on. No part of the program checks the system
    /// clock for being turned back, so there is no clock error to keep.
    /// </summary>
    public static class ClockWatch
    {
        /// <summary>
        /// Clears the clock error; with no clock check there is none, so it does nothing.
        /// </summary>
        public static void ResetError()
        {
        }
    }
}
