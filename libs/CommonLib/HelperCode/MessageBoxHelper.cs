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
        /// Shows the exception's message to the user and waits for the answer.
        /// </summary>
        public static MessageBoxResult Show(MessageBoxException exception)
        {
            return Show(exception.Message);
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
        /// Shows the box, with the answer the box starts on, over the owner window when one is
        /// given, and waits for the answer.
        /// </summary>
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, Window owner)
        {
            if (owner != null && !owner.Dispatcher.CheckAccess())
                return owner.Dispatcher.Invoke(() => Show(text, caption, button, icon, defaultResult, owner));
            var dispatcher = Application.Current?.Dispatcher;
            if (owner == null && dispatcher != null && !dispatcher.CheckAccess())
                return dispatcher.Invoke(() => Show(text, caption, button, icon, defaultResult, owner));
            return owner == null
                ? MessageBox.Show(text, caption ?? string.Empty, button, icon, defaultResult)
                : MessageBox.Show(owner, text, caption ?? string.Empty, button, icon, defaultResult);
        }

        /// <summary>
        /// Shows the text with three buttons labelled yesText, noText and cancelText and waits:
        /// they answer Yes, No and Cancel; closing the box answers Cancel.
        /// </summary>
        public static MessageBoxResult ShowChoices(string text, string yesText, string noText, string cancelText)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
                return dispatcher.Invoke(() => ShowChoices(text, yesText, noText, cancelText));

            var result = MessageBoxResult.Cancel;
            var window = new Window
            {
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = ActiveWindow.Get
            };
            var buttons = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            foreach (var choice in new[] { (yesText, MessageBoxResult.Yes), (noText, MessageBoxResult.No), (cancelText, MessageBoxResult.Cancel) })
            {
                var button = new System.Windows.Controls.Button
                {
                    Content = choice.Item1,
                    MinWidth = 75,
                    Margin = new Thickness(5, 0, 0, 0),
                    IsDefault = choice.Item2 == MessageBoxResult.Yes,
                    IsCancel = choice.Item2 == MessageBoxResult.Cancel
                };
                var answer = choice.Item2;
                button.Click += (sender, e) =>
                {
                    result = answer;
                    window.Close();
                };
                buttons.Children.Add(button);
            }
            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = text ?? string.Empty,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 400,
                Margin = new Thickness(0, 0, 0, 10)
            });
            panel.Children.Add(buttons);
            window.Content = panel;
            window.ShowDialog();
            return result;
        }

        /// <summary>
        /// Shows the box without waiting, as ShowNonblocking, and hands the answer to the callback
        /// once the user has given it.
        /// </summary>
        public static void ShowNonblockingWithCallback(string text, string caption, MessageBoxButton button, MessageBoxImage icon, System.Action<MessageBoxResult> callback)
        {
            void show() => callback?.Invoke(MessageBox.Show(text, caption ?? string.Empty, button, icon));
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                System.Threading.Tasks.Task.Run(show);
            else
                dispatcher.BeginInvoke(new System.Action(show));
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
