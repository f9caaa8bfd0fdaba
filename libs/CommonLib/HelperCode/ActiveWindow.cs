using System.Linq;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// The window the user is working in, to own dialogs.
    /// </summary>
    public static class ActiveWindow
    {
        /// <summary>
        /// The application's active window, else its main window; null outside an application.
        /// </summary>
        public static Window Get
        {
            get
            {
                var application = Application.Current;
                if (application == null)
                    return null;
                return application.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? application.MainWindow;
            }
        }
    }
}
