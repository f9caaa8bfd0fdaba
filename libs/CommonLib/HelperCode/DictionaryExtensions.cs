using System.Collections.Generic;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Helpers over dictionaries.
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// The value under the key, or the type's default when the key is missing.
        /// </summary>
        public static TValue FindOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary != null && dictionary.TryGetValue(key, out var value) ? value : default;
        }
    }
}
