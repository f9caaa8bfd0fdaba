using System;
using System.Threading.Tasks;

namespace CommonLib
{
    /// <summary>
    /// Runs work again when it fails with a given exception type.
    /// </summary>
    public static class RunWith
    {
        /// <summary>
        /// Runs the action up to the given number of tries, waiting delayMilliseconds between
        /// them. The exception of the last try is thrown; other exception types are thrown at once.
        /// </summary>
        public static async Task RetryOnAsync<TException>(Func<Task> action, int delayMilliseconds, int tries) where TException : Exception
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    await action();
                    return;
                }
                catch (TException) when (attempt < tries)
                {
                }
                await Task.Delay(delayMilliseconds);
            }
        }

        /// <summary>
        /// Runs the action up to the given number of tries, waiting delayMilliseconds between
        /// them. The exception of the last try is thrown; other exception types are thrown at once.
        /// </summary>
        public static void RetryOn<TException>(Action action, int delayMilliseconds, int tries) where TException : Exception
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            RetryOn<bool, TException>(() =>
            {
                action();
                return true;
            }, delayMilliseconds, tries);
        }

        /// <summary>
        /// As RetryOn, for work with a result.
        /// </summary>
        public static T RetryOn<T, TException>(Func<T> func, int delayMilliseconds, int tries) where TException : Exception
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func));
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return func();
                }
                catch (TException) when (attempt < tries)
                {
                }
                System.Threading.Thread.Sleep(delayMilliseconds);
            }
        }

        /// <summary>
        /// Runs func; when it runs out of memory, collects garbage and runs it once more (a second
        /// failure is thrown).
        /// </summary>
        public static T RetryIfRunsOutOfMemory<T>(Func<T> func)
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func));
            try
            {
                return func();
            }
            catch (OutOfMemoryException)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            return func();
        }
    }
}
