// Stand-in for Xceed.Wpf.Toolkit.BusyIndicator (the Extended WPF Toolkit is not served): shows its content,
// and while IsBusy covers it with a panel holding BusyContent and a running progress bar.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    public class BusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(BusyIndicator), new PropertyMetadata(false));
        public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register(nameof(BusyContent), typeof(object), typeof(BusyIndicator), new PropertyMetadata("Please wait..."));
        public static readonly DependencyProperty BusyContentTemplateProperty = DependencyProperty.Register(nameof(BusyContentTemplate), typeof(DataTemplate), typeof(BusyIndicator), new PropertyMetadata(null));

        public BusyIndicator()
        {
            Template = createTemplate();
            Focusable = false;
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        public object BusyContent
        {
            get { return GetValue(BusyContentProperty); }
            set { SetValue(BusyContentProperty, value); }
        }

        public DataTemplate BusyContentTemplate
        {
            get { return (DataTemplate)GetValue(BusyContentTemplateProperty); }
            set { SetValue(BusyContentTemplateProperty, value); }
        }

        private static ControlTemplate createTemplate()
        {
            // The overlay appears as soon as IsBusy turns true; Xceed's BusyIndicator waits for
            // DisplayAfter, 100 ms by default, before showing it.
            var busyVisibility = new Binding(nameof(IsBusy)) { RelativeSource = RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() };
            var notBusy = new Binding(nameof(IsBusy)) { RelativeSource = RelativeSource.TemplatedParent, Converter = new InverseBooleanConverter() };

            var root = new FrameworkElementFactory(typeof(Grid));

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(IsEnabledProperty, notBusy);
            root.AppendChild(content);

            var shade = new FrameworkElementFactory(typeof(Border));
            shade.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x60, 0xFF, 0xFF, 0xFF)));
            shade.SetBinding(VisibilityProperty, busyVisibility);
            root.AppendChild(shade);

            var box = new FrameworkElementFactory(typeof(Border));
            box.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            box.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            box.SetValue(Border.BackgroundProperty, SystemColors.WindowBrush);
            box.SetValue(Border.BorderBrushProperty, SystemColors.ActiveBorderBrush);
            box.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            box.SetValue(Border.PaddingProperty, new Thickness(10));
            box.SetBinding(VisibilityProperty, busyVisibility);

            var panel = new FrameworkElementFactory(typeof(StackPanel));
            var busyContent = new FrameworkElementFactory(typeof(ContentPresenter));
            busyContent.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(BusyContent)) { RelativeSource = RelativeSource.TemplatedParent });
            busyContent.SetBinding(ContentPresenter.ContentTemplateProperty, new Binding(nameof(BusyContentTemplate)) { RelativeSource = RelativeSource.TemplatedParent });
            panel.AppendChild(busyContent);

            var progress = new FrameworkElementFactory(typeof(ProgressBar));
            progress.SetValue(ProgressBar.IsIndeterminateProperty, true);
            progress.SetValue(HeightProperty, 15.0);
            progress.SetValue(MarginProperty, new Thickness(0, 6, 0, 0));
            panel.AppendChild(progress);

            box.AppendChild(panel);
            root.AppendChild(box);

            return new ControlTemplate(typeof(BusyIndicator)) { VisualTree = root };
        }
    }
}
