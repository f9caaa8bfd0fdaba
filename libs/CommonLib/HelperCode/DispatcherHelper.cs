using System;
using System.Windows;
using System.Windows.Threading;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Runs code on the application's UI thread. Without a WPF application the code runs where it
    /// is called.
    /// </summary>
    public static class DispatcherHelper
    {
        /// <summary>
        /// Runs the action on the UI thread and waits for it; on the UI thread itself it runs at
        /// once.
        /// </summary>
        public static void RunOnUI(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return;
            }

            dispatcher.Invoke(action, priority);
        }

        /// <summary>
        /// Runs the function on the UI thread, waits for it and gives its result; on the UI thread
        /// itself it runs at once.
        /// </summary>
        public static T RunOnUI<T>(Func<T> func, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func));

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                return func();

            return dispatcher.Invoke(func, priority);
        }

        /// <summary>
        /// Queues the function on the UI thread without waiting; the operation gives its result.
        /// Without a WPF application it runs at once and null is returned.
        /// </summary>
        public static DispatcherOperation<T> RunOnUIAsync<T>(Func<T> func, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func));

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                func();
                return null;
            }

            return dispatcher.InvokeAsync(func, priority);
        }
    }
}
