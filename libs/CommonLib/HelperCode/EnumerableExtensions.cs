using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Helpers over sequences.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// A new observable collection holding the items in order.
        /// </summary>
        public static ObservableCollection<T> ToObservable<T>(this IEnumerable<T> source)
        {
            return new ObservableCollection<T>(source);
        }

        /// <summary>
        /// Runs the body for every item, at most maxDegreeOfParallelism at a time, and completes
        /// when all have finished. A failure of any item is thrown once all have finished.
        /// </summary>
        public static async Task ParallelForEachAsync<T>(this IEnumerable<T> source, Func<T, Task> body, int maxDegreeOfParallelism)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (body == null)
                throw new ArgumentNullException(nameof(body));
            using (var throttle = new SemaphoreSlim(Math.Max(1, maxDegreeOfParallelism)))
            {
                var tasks = source.Select(async item =>
                {
                    await throttle.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        await body(item).ConfigureAwait(false);
                    }
                    finally
                    {
                        throttle.Release();
                    }
                }).ToList();
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
        }
    }
}
