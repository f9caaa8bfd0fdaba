using System;

namespace CommonLib
{
    /// <summary>
    /// A licence could not be released from this machine (as on uninstalling); the message says
    /// why and is shown to the user.
    /// </summary>
    public class LicenseReleaseException : Exception
    {
    }
}
