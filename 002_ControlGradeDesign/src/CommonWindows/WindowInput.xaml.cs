using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using System.Windows;

namespace CommonWindows
{
  /// <summary>
  /// Asks the user for one line of text.
  /// </summary>
  public partial class WindowInput : WindowBase
  {
    public WindowInput()
    {
      InitializeComponent();
      Loaded += (s, e) =>
      {
        textBoxValue.SelectAll();
        textBoxValue.Focus();
      };
    }

    /// <summary>True when the user pressed OK.</summary>
    public bool OK { get; private set; }

    /// <summary>The text entered.</summary>
    public string Text => textBoxValue.Text;

    /// <summary>
    /// Shows the prompt with text proposed in the box and waits; the returned window tells
    /// whether OK was pressed and what was entered.
    /// </summary>
    public static WindowInput Show(string prompt, string title, string text)
    {
      var window = new WindowInput
      {
        Title = title ?? string.Empty,
        Owner = ActiveWindow.Get
      };
      window.textBlockPrompt.Text = prompt ?? string.Empty;
      window.textBoxValue.Text = text ?? string.Empty;
      window.ShowDialog();
      return window;
    }

    private void buttonOk_Click(object sender, RoutedEventArgs e)
    {
      OK = true;
      DialogResult = true;
    }
  }
}
