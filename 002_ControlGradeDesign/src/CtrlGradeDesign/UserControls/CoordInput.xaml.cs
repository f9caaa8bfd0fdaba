using System.Windows;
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

        /// <summary>
        /// The easting; X and Y bind two-way by default.
        /// </summary>
        public double X
        {
            get { return (double)GetValue(XProperty); }
            set { SetValue(XProperty, value); }
        }

        public static readonly DependencyProperty XProperty = DependencyProperty.Register("X", typeof(double), typeof(CoordInput),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// The northing.
        /// </summary>
        public double Y
        {
            get { return (double)GetValue(YProperty); }
            set { SetValue(YProperty, value); }
        }

        public static readonly DependencyProperty YProperty = DependencyProperty.Register("Y", typeof(double), typeof(CoordInput),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    }
}
