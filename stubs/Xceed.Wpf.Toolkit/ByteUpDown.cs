// Stand-in for Xceed.Wpf.Toolkit.ByteUpDown (the Extended WPF Toolkit is not served): a numeric up-down over byte.
namespace Xceed.Wpf.Toolkit
{
    public class ByteUpDown : NumericUpDown<byte>
    {
    }
}
