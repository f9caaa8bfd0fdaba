using System;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Watches the system clock for being turned back, which dated licences depend on. It remembers
    /// the latest time it has seen; a clock reading earlier than that is an error until reset.
    /// </summary>
    public static class ClockWatch
    {
        private static readonly object _lock = new object();
        private static DateTime _latestSeenUtc = DateTime.UtcNow;

        /// <summary>
        /// True when the clock now reads earlier than the latest time seen since start or the last
        /// ResetError.
        /// </summary>
        public static bool HasError
        {
            get
            {
                lock (_lock)
                {
                    var now = DateTime.UtcNow;
                    if (now < _latestSeenUtc)
                        return true;
                    _latestSeenUtc = now;
                    return false;
                }
            }
        }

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
