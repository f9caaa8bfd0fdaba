using System.Windows;
using CommonWindows.HelperCode;
using MapLib;

namespace ControlOverlays
{
    /// <summary>
    /// Settings window of a line-label guide: the DataContext is the LineOverlay, LineLabel the
    /// line being edited.
    /// </summary>
    public partial class WindowLineControls : WindowBase
    {
        public static readonly DependencyProperty LineLabelProperty = DependencyProperty.Register(nameof(LineLabel), typeof(LineLabel),
            typeof(WindowLineControls));

        public WindowLineControls()
        {
            InitializeComponent();
        }

        public LineLabel LineLabel
        {
            get => (LineLabel)GetValue(LineLabelProperty);
            set => SetValue(LineLabelProperty, value);
        }

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
