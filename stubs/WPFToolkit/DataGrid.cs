// Stand-in for WPFToolkit's Microsoft.Windows.Controls.DataGrid: WPF's own DataGrid.
namespace Microsoft.Windows.Controls
{
    /// <summary>
    /// WPF's own DataGrid (which grew out of this toolkit's), under the toolkit's name.
    /// </summary>
    public class DataGrid : System.Windows.Controls.DataGrid
    {
    }
}
