// Stand-in for Xceed.Wpf.Toolkit.SpinEventArgs (the Extended WPF Toolkit is not served): the event data of Spinned.
using System.Windows;

namespace Xceed.Wpf.Toolkit
{
    public class SpinEventArgs : RoutedEventArgs
    {
    }
}
