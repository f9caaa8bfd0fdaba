/*
 * Throws ArgumentNullException for a null argument and ArgumentException for one that holds no
 * item, each with a default message when none is given.
 */
using System;
using System.Collections;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Argument checks.
    /// </summary>
    public static class ExceptionHelper
    {
        /// <summary>
        /// For a non-nullable value type T the null check is always false, so this never throws.
        /// </summary>
        public static void ThrowIfArgNull<T>(this T argument, string name, string message = null)
        {
            if (argument == null)
                throw new ArgumentNullException(name, message ?? "Value cannot be null.");
        }

        /// <summary>
        /// Throws when the argument is null or holds no item.
        /// </summary>
        public static void ThrowIfArgNullOrEmpty(IEnumerable argument, string name, string message = null)
        {
            if (argument == null)
                throw new ArgumentNullException(name, message ?? "Value cannot be null.");
            var enumerator = argument.GetEnumerator();
            // Only the first item is read, so a lazy sequence is evaluated no further than that.
            if (!enumerator.MoveNext())
                throw new ArgumentException(message ?? "Value cannot be empty.", name);
        }
    }
}
