using System.Media;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Sounds of the user interface.
    /// </summary>
    public static class Sound
    {
        /// <summary>
        /// The system's beep, confirming a button's action.
        /// </summary>
        public static void ButtonBeep()
        {
            SystemSounds.Beep.Play();
        }
    }
}
