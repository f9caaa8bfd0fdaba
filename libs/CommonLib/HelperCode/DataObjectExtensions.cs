using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Helpers over the data of a drag and drop.
    /// </summary>
    public static class DataObjectExtensions
    {
        /// <summary>
        /// Every object of type T the data holds, in any of its formats, each once: the data of a
        /// format that is a T, or the T items of a format that holds a collection.
        /// </summary>
        public static IEnumerable<T> GetAll<T>(this IDataObject data)
        {
            if (data == null)
            {
                return Enumerable.Empty<T>();
            }

            var found = new List<T>();
            foreach (var format in data.GetFormats(false))
            {
                object value;
                try
                {
                    value = data.GetData(format, false);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // A format the source lists but cannot render.
                    continue;
                }

                if (value is T item)
                {
                    found.Add(item);
                }
                else if (value is IEnumerable items && !(value is string))
                {
                    found.AddRange(items.OfType<T>());
                }
            }
            return found.Distinct();
        }
    }
}
