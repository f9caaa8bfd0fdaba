/*
 * Dialog that edits a StripsAndSegments object in place. The bearing buttons write straight to it,
 * OK caches its values and clears IsCancelled, and Cancel just closes.
 */
using CommonLib.HelperCode;
using Xceed.Wpf.Toolkit;
using System.Windows;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using CtrlGradeDesign.UserControls;

namespace ControlGradeDesign.Windows.MultiSplitRegion
{
    public partial class WindowMultSliceControls : CommonWindows.HelperCode.WindowBase
    {
        /// <summary>
        /// Starts true, so closing by Cancel or by the window's own close button both read as
        /// cancelled; only OK sets it false. Edits already made to SliceVariables stay in either
        /// case.
        /// </summary>
        public bool IsCancelled { get; set; } = true;

        public WindowMultSliceControls(StripsAndSegments sliceVariables)
        {
            InitializeComponent();
            SliceVariables = sliceVariables;
        }

        private void onClickHorizontal(object sender, RoutedEventArgs e)
        {
            SliceVariables.Bearing = 90;
        }

        private void onClickVertical(object sender, RoutedEventArgs e)
        {
            SliceVariables.Bearing = 0;
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // The values are cached before Close, so they are stored while the window is still
            // open.
            CacheUtil.CacheValues(SliceVariables);
            IsCancelled = false;
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public StripsAndSegments SliceVariables
        {
            get => (StripsAndSegments)GetValue(SliceVariablesProperty);
            set => SetValue(SliceVariablesProperty, value);
        }

        public static readonly DependencyProperty SliceVariablesProperty =
            DependencyProperty.Register("SliceVariables", typeof(StripsAndSegments), typeof(WindowMultSliceControls));
    }
}
