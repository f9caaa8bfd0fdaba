// Stand-in for Xceed.Wpf.Toolkit.DoubleUpDown (the Extended WPF Toolkit is not served): a numeric up-down over double.
namespace Xceed.Wpf.Toolkit
{
    public class DoubleUpDown : NumericUpDown<double>
    {
    }
}
