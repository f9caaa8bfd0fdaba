/*
 * Code-behind for a window that shows the controls of an ABLinesOverlay. Layer is registered as a
 * dependency property so it can take part in WPF binding. The close handler only closes the
 * window.
 */
using System.Windows;
using CommonWindows.HelperCode;
using ControlOverlays.Models;

namespace ControlOverlays
{
    public partial class WindowABLinesControls
    {
        public ABLinesOverlay Layer
        {
            get => (ABLinesOverlay)GetValue(LayerProperty);
            set => SetValue(LayerProperty, value);
        }

        public static readonly DependencyProperty LayerProperty =
            DependencyProperty.Register(nameof(Layer), typeof(ABLinesOverlay), typeof(WindowABLinesControls));

        public WindowABLinesControls()
        {
            InitializeComponent();
        }

        private void onClickClose(object sender, RoutedEventArgs args) => Close();
    }
}
