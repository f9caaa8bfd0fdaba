using System.ComponentModel;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Reporting progress through a ProgressChangedEventHandler.
    /// </summary>
    public static class ProgressChangedEventHandlerExtensions
    {
        /// <summary>
        /// Calls the handler with the percentage and message; a null handler is skipped.
        /// </summary>
        public static void Report(this ProgressChangedEventHandler handler, int percent, string message = null)
        {
            handler?.Invoke(null, new ProgressChangedEventArgs(percent, message));
        }

        /// <summary>
        /// Calls the handler as the sender, with the percentage and message; a null handler is
        /// skipped.
        /// </summary>
        public static void Report(this ProgressChangedEventHandler handler, object sender, int percent, string message)
        {
            handler?.Invoke(sender, new ProgressChangedEventArgs(percent, message));
        }
    }
}
