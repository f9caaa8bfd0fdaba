// Stand-in for Xceed.Wpf.Toolkit.SpinEventArgs (the Extended WPF Toolkit is not served): which way an up-down was spun.
using System.Windows;

namespace Xceed.Wpf.Toolkit
{
    public class SpinEventArgs : RoutedEventArgs
    {
        public SpinEventArgs(SpinDirection direction)
        {
            Direction = direction;
        }

        public SpinDirection Direction { get; }
    }
}
