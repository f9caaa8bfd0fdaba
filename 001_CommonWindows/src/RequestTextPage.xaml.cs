/*
 * Show fills the title, main text, proposed text and buttons, stores the callback and makes the
 * prompt visible. A button click or Enter or Escape in the box turns into a MessageBoxResult, and
 * close() hides the prompt and passes that result with the box's text. Only one callback is held
 * at a time, so a second Show before a close replaces the first prompt's callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CommonWindows
{
    /// <summary>
    /// An in-window prompt for a text: it covers its window until a button is pressed, then hides and
    /// hands the button and the text to the callback.
    /// </summary>
    public partial class RequestTextPage : UserControl
    {
        /// <summary>
        /// The callback of the open prompt; null once it has been called, so a later close calls
        /// nothing.
        /// </summary>
        private Action<MessageBoxResult, string> _onClose;

        public RequestTextPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the prompt with text proposed in the box. Enter presses OK (or Yes), Escape presses
        /// Cancel (or No).
        /// </summary>
        public void Show(string mainText, string text, MessageBoxButton button, string titleText, Action<MessageBoxResult, string> onClose)
        {
            _onClose = onClose;
            textBlockTitle.Text = titleText ?? string.Empty;
            textBlockTitle.Visibility = string.IsNullOrEmpty(titleText) ? Visibility.Collapsed : Visibility.Visible;
            textBlockMain.Text = mainText ?? string.Empty;
            textBlockMain.Visibility = string.IsNullOrEmpty(mainText) ? Visibility.Collapsed : Visibility.Visible;
            textBoxValue.Text = text ?? string.Empty;

            // YesNo and YesNoCancel show Yes and No in place of OK, and Cancel shows only for
            // OKCancel and YesNoCancel: OK shows OK alone, YesNo shows Yes and No, YesNoCancel
            // shows Yes, No and Cancel.
            var yesNo = button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel;
            buttonYes.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
            buttonNo.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
            buttonOk.Visibility = yesNo ? Visibility.Collapsed : Visibility.Visible;
            buttonCancel.Visibility = button == MessageBoxButton.OK || button == MessageBoxButton.YesNo ? Visibility.Collapsed : Visibility.Visible;

            Visibility = Visibility.Visible;
            textBoxValue.SelectAll();
            // Queued on the dispatcher, so focus is set after Show returns, once the prompt made
            // visible above has been processed.
            Dispatcher.BeginInvoke(new Action(() => Keyboard.Focus(textBoxValue)));
        }

        private void close(MessageBoxResult result)
        {
            Visibility = Visibility.Collapsed;
            // The callback is taken and cleared before it runs, so a callback that calls Show for
            // a new prompt keeps that prompt's callback.
            var onClose = _onClose;
            _onClose = null;
            onClose?.Invoke(result, textBoxValue.Text);
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag picks the result; any other Tag, or a sender that isn't a Button,
            // answers Cancel.
            switch ((sender as Button)?.Tag as string)
            {
                case "YES":
                    close(MessageBoxResult.Yes);
                    break;
                case "NO":
                    close(MessageBoxResult.No);
                    break;
                case "OK":
                    close(MessageBoxResult.OK);
                    break;
                default:
                    close(MessageBoxResult.Cancel);
                    break;
            }
        }

        private void textBoxValue_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                close(buttonOk.Visibility == Visibility.Visible ? MessageBoxResult.OK : MessageBoxResult.Yes);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // With YesNo, Cancel is hidden, so Escape answers No.
                close(buttonCancel.Visibility == Visibility.Visible ? MessageBoxResult.Cancel : MessageBoxResult.No);
                e.Handled = true;
            }
        }
    }
}
