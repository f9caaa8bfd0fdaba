using System;

namespace CommonLib
{
    /// <summary>
    /// An expected failure, shown to the user but not reported as an error.
    /// </summary>
    public class ExceptionTelemetryIgnored : Exception
    {
        public ExceptionTelemetryIgnored(string message) : base(message)
        {
        }

        public ExceptionTelemetryIgnored(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
