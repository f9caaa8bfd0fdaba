using System.Windows.Controls;

namespace CtrlGradeDesign.UserControls
{
    /// <summary>
    /// Entry of a coordinate, used by the multi-slice window and the import options.
    /// </summary>
    public partial class CoordInput : UserControl
    {
        public CoordInput()
        {
            InitializeComponent();
        }
    }
}
