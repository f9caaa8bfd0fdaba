using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommonWindows.HelperCode;

namespace CommonWindows
{
    /// <summary>
    /// Edits the DirtBalancingOptions given as DataContext; OK closes with DialogResult true, Cancel
    /// with false (the caller edits a copy, so Cancel leaves its options untouched).
    /// </summary>
    public partial class WindowDirtBalancingOptions : WindowBase
    {
        public WindowDirtBalancingOptions()
        {
            InitializeComponent();
            DataContextChanged += (s, e) => showVerticalShiftBox();
        }

        /// <summary>The shift box shows while either of its labels does.</summary>
        private void showVerticalShiftBox()
        {
            var options = DataContext as DirtBalancingOptions;
            var visibility = options != null && (options.ShowVerticalShift || options.ShowDepthOffset) ? Visibility.Visible : Visibility.Collapsed;
            textBoxVerticalShift.Visibility = visibility;
            textBlockVerticalShiftUnits.Visibility = visibility;
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // A box still holding text that did not convert keeps the window open.
            if (hasErrors(this))
                return;
            DialogResult = true;
        }

        private static bool hasErrors(DependencyObject parent)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (Validation.GetHasError(child) || hasErrors(child))
                    return true;
            }

            return false;
        }
    }
}
