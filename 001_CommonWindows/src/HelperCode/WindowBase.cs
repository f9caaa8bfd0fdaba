using System.Windows;

namespace CommonWindows.HelperCode
{
    /// <summary>
    /// The common base of the program's windows.
    /// </summary>
    public class WindowBase : Window
    {
    }
}
