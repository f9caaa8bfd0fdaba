using System.Windows;
using CommonWindows.HelperCode;

namespace ControlGradeDesign
{
    /// <summary>
    /// Interaction logic for SelectProjectTypeWindow.xaml
    /// </summary>
    public partial class SelectProjectTypeWindow : WindowBase
    {
        /// <summary>
        /// The constructor calls InitializeComponent to load the XAML content.
        /// </summary>
        public SelectProjectTypeWindow()
        {
            InitializeComponent();
        }
    }
}
