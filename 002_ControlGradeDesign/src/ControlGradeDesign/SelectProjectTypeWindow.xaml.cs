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
        /// The constructor never calls InitializeComponent, so the XAML content is not loaded.
        /// </summary>
        public SelectProjectTypeWindow()
        {
        }
    }
}
