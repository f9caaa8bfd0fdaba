using System;
using System.Linq;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Helpers over text.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// True when every word of the search text is found, ignoring case, in at least one of the
        /// values (null values are skipped); an empty search text finds everything.
        /// </summary>
        public static bool Search(this string searchTerm, params string[] values)
        {
            var words = (searchTerm ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var texts = (values ?? Array.Empty<string>()).Where(v => v != null).ToList();
            return words.All(word => texts.Any(text => text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0));
        }
    }
}
