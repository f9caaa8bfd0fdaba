// Stand-in for Xceed.Wpf.Toolkit.IntegerUpDown (the Extended WPF Toolkit is not served): a numeric up-down over int.
namespace Xceed.Wpf.Toolkit
{
    public class IntegerUpDown : NumericUpDown<int>
    {
    }
}
