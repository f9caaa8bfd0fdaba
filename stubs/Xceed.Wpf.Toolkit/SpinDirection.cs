// Stand-in for Xceed.Wpf.Toolkit.SpinDirection (the Extended WPF Toolkit is not served).
namespace Xceed.Wpf.Toolkit
{
    public enum SpinDirection
    {
        Increase,
        Decrease
    }
}
