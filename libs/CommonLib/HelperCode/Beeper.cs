using System;
using System.Threading.Tasks;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Plays a tone on the PC speaker without holding up the caller.
    /// </summary>
    public static class Beeper
    {
        /// <summary>
        /// The usual short alert tone (800 Hz for 200 ms).
        /// </summary>
        public static void Beep() => Beep(800, 200);

        public static void Beep(int frequency, int durationMs)
        {
            // Only Windows can play a tone of a given pitch; elsewhere there is no sound.
            if (!OperatingSystem.IsWindows())
                return;

            Task.Run(() =>
            {
                try
                {
                    Console.Beep(frequency, durationMs);
                }
                catch (Exception ex) when (ex is ArgumentOutOfRangeException || ex is PlatformNotSupportedException || ex is InvalidOperationException)
                {
                    Telemetry.TrackException(ex, true);
                }
            });
        }
    }
}
