using System;

namespace GeoImageLib.GeoImages
{
    /// <summary>
    /// Thrown when the imagery server refuses the request in a way that a newer version of the
    /// program is likely to fix. The message is meant for the user.
    /// </summary>
    public class UpdateAdvisedException : Exception
    {
        public UpdateAdvisedException(string message) : base(message)
        {
        }
    }
}
