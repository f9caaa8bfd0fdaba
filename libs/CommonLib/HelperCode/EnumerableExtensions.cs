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
        /// Adds the item and returns it.
        /// </summary>
        public static T AddR<T>(this ICollection<T> collection, T item)
        {
            collection.Add(item);
            return item;
        }

        /// <summary>
        /// The sequence, or an empty one when it is null.
        /// </summary>
        public static IEnumerable<T> OrEmptyIfNull<T>(this IEnumerable<T> source)
        {
            return source ?? Enumerable.Empty<T>();
        }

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

        /// <summary>
        /// True when the sequence holds at least count items; stops reading once it knows.
        /// </summary>
        public static bool CountIsGreaterOrEqualTo<T>(this IEnumerable<T> source, int count)
        {
            if (count <= 0)
                return true;
            int seen = 0;
            foreach (var _ in source)
            {
                if (++seen >= count)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when the sequence holds exactly count items; reads at most count + 1 of them.
        /// </summary>
        public static bool CountIs<T>(this IEnumerable<T> source, int count)
        {
            int seen = 0;
            foreach (var _ in source)
            {
                if (++seen > count)
                    return false;
            }
            return seen == count;
        }

        /// <summary>
        /// True when the sequence holds fewer than count items; stops reading once it knows.
        /// </summary>
        public static bool CountIsLesserThan<T>(this IEnumerable<T> source, int count)
        {
            return !source.CountIsGreaterOrEqualTo(count);
        }

        /// <summary>
        /// The item with the smallest value, the first one on a tie, and that value.
        /// </summary>
        public static (T item, double value) MinItem<T>(this IEnumerable<T> source, Func<T, double> valueOf)
        {
            bool any = false;
            T best = default;
            double bestValue = double.PositiveInfinity;
            foreach (var item in source)
            {
                double value = valueOf(item);
                if (!any || value < bestValue)
                {
                    any = true;
                    best = item;
                    bestValue = value;
                }
            }
            if (!any)
                throw new InvalidOperationException("The sequence holds no item.");
            return (best, bestValue);
        }

        public static void AddAll<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
                collection.Add(item);
        }

        public static void AddAll<T>(this ICollection<T> collection, params T[] items)
        {
            foreach (var item in items)
                collection.Add(item);
        }

        /// <summary>
        /// Removes each of the items from the collection (the items are listed first, so they may
        /// be drawn from the collection itself).
        /// </summary>
        public static void RemoveAll<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items.ToList())
                collection.Remove(item);
        }

        /// <summary>
        /// Puts the items in random order in place (Fisher-Yates); a seed gives the same order on
        /// every run.
        /// </summary>
        public static void Shuffle<T>(this IList<T> list, int? seed = null)
        {
            var random = seed.HasValue ? new Random(seed.Value) : new Random();
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        /// <summary>
        /// Position of the first item matching the predicate, or -1.
        /// </summary>
        public static int IndexOf<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            int index = 0;
            foreach (var element in source)
            {
                if (predicate(element))
                    return index;
                index++;
            }
            return -1;
        }
    }
}
