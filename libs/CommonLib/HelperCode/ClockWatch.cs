using System;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Watches the system clock for being turned back, which dated licences depend on. It remembers
    /// the latest time it has accepted.
    /// </summary>
    public static class ClockWatch
    {
        private static readonly object _lock = new object();
        private static DateTime _latestSeenUtc = DateTime.UtcNow;

        /// <summary>
        /// Accepts the clock as it reads now: the latest time seen becomes the current time.
        /// </summary>
        public static void ResetError()
        {
            lock (_lock)
            {
                _latestSeenUtc = DateTime.UtcNow;
            }
        }
    }
}
