using System;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Writes a GUID as 22 characters that are safe in file names and web addresses.
    /// </summary>
    public static class GuidEncoder
    {
        /// <summary>
        /// The GUID in its text form, e.g. from Guid.ToString(), as URL-safe Base64 without padding.
        /// </summary>
        public static string Encode(string guidText)
        {
            return Convert.ToBase64String(Guid.Parse(guidText).ToByteArray()).Substring(0, 22).Replace('/', '_').Replace('+', '-');
        }
    }
}
