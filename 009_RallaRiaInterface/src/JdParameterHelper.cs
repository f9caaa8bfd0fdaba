using Microsoft.AspNetCore.WebUtilities;

namespace RallaRiaInterface
{
    public static class JdParameterHelper
    {
        /// <summary>
        /// The address with name=value added to its query, the value percent-encoded, e.g.
        /// ".../fieldOperations?embed=measurementTypes".
        /// </summary>
        public static string AddParameterToUrl(string url, string name, string value)
        {
            return QueryHelpers.AddQueryString(url, name, value);
        }
    }
}
