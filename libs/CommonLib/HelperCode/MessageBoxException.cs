using System;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// An exception whose message is meant for the user, shown with MessageBoxHelper.Show.
    /// </summary>
    public class MessageBoxException : Exception
    {
        public MessageBoxException(string message) : base(message)
        {
        }
    }
}
