using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Message boxes that can be shown from any thread: the box is shown on the UI thread.
    /// </summary>
    public static class MessageBoxHelper
    {
        /// <summary>
        /// Shows the box and waits for the answer.
        /// </summary>
        public static MessageBoxResult Show(string text, string caption = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                return MessageBox.Show(text, caption ?? string.Empty, button, icon);
            return dispatcher.Invoke(() => MessageBox.Show(text, caption ?? string.Empty, button, icon));
        }

        /// <summary>
        /// Shows the box over the owner window and waits for the answer.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string text, string caption = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            if (owner == null)
                return Show(text, caption, button, icon);
            if (owner.Dispatcher.CheckAccess())
                return MessageBox.Show(owner, text, caption ?? string.Empty, button, icon);
            return owner.Dispatcher.Invoke(() => MessageBox.Show(owner, text, caption ?? string.Empty, button, icon));
        }

        /// <summary>
        /// Shows the box without waiting: it is queued on the UI thread and the caller goes on.
        /// </summary>
        public static void ShowNonblocking(string text, string caption = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                System.Threading.Tasks.Task.Run(() => MessageBox.Show(text, caption ?? string.Empty, button, icon));
            else
                dispatcher.BeginInvoke(new System.Action(() => MessageBox.Show(text, caption ?? string.Empty, button, icon)));
        }
    }
}
