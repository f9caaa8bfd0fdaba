using System;

namespace GeoImageLib.GeoImages
{
    /// <summary>
    /// Thrown when a file cannot be placed on the map because its georeference is missing or not
    /// understood. The message is meant for the user.
    /// </summary>
    public class GeoImageException : Exception
    {
        public GeoImageException(string message) : base(message)
        {
        }
    }
}
