// Stand-in for Xceed.Wpf.Toolkit's NumericUpDown<T> family (the Extended WPF Toolkit is not served): a text box
// with up and down buttons that edits a nullable number, keeps it within Minimum..Maximum and steps it by Increment.
using System;
using System.Globalization;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    public abstract class NumericUpDown<T> : Control where T : struct, INumber<T>, IMinMaxValue<T>
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(T?), typeof(NumericUpDown<T>),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, onValueChanged, coerceValue));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(T?), typeof(NumericUpDown<T>),
            new PropertyMetadata((T?)T.MinValue, onLimitChanged));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(T?), typeof(NumericUpDown<T>),
            new PropertyMetadata((T?)T.MaxValue, onLimitChanged));
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(nameof(Increment), typeof(T?), typeof(NumericUpDown<T>),
            new PropertyMetadata((T?)T.One));
        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register(nameof(FormatString), typeof(string), typeof(NumericUpDown<T>),
            new PropertyMetadata(string.Empty, (d, e) => ((NumericUpDown<T>)d).showValue()));
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<object>), typeof(NumericUpDown<T>));

        private TextBox _textBox;

        protected NumericUpDown()
        {
            Template = createTemplate();
        }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        /// <summary>Raised after the value was stepped by a button, an arrow key or the mouse wheel.</summary>
        public event EventHandler<SpinEventArgs> Spinned;

        public T? Value
        {
            get { return (T?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public T? Minimum
        {
            get { return (T?)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public T? Maximum
        {
            get { return (T?)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public T? Increment
        {
            get { return (T?)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        public string FormatString
        {
            get { return (string)GetValue(FormatStringProperty); }
            set { SetValue(FormatStringProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _textBox = GetTemplateChild("PART_TextBox") as TextBox;
            if (_textBox != null)
            {
                // Typed text reaches Value only on focus loss, Enter or a spin; Xceed's up-down
                // controls by default update Value as the text changes.
                _textBox.LostKeyboardFocus += (s, e) => commitText();
                _textBox.PreviewKeyDown += textBox_PreviewKeyDown;
                _textBox.MouseWheel += (s, e) =>
                {
                    if (_textBox.IsKeyboardFocusWithin)
                    {
                        spin(e.Delta > 0);
                        e.Handled = true;
                    }
                };
            }

            if (GetTemplateChild("PART_Up") is RepeatButton up)
            {
                up.Click += (s, e) => spin(true);
            }

            if (GetTemplateChild("PART_Down") is RepeatButton down)
            {
                down.Click += (s, e) => spin(false);
            }

            showValue();
        }

        private void textBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    commitText();
                    break;
                case Key.Up:
                    spin(true);
                    e.Handled = true;
                    break;
                case Key.Down:
                    spin(false);
                    e.Handled = true;
                    break;
            }
        }

        private void spin(bool increase)
        {
            if (!IsEnabled)
            {
                return;
            }

            commitText();
            var step = Increment ?? T.One;
            var start = Value ?? (Minimum.HasValue && Minimum.Value > T.Zero ? Minimum.Value : T.Zero);
            Value = increase ? add(start, step) : add(start, -step);
            Spinned?.Invoke(this, new SpinEventArgs());
        }

        /// <summary>Adds without wrapping: a byte at 255 stays 255 instead of overflowing.</summary>
        private static T add(T value, T step)
        {
            try
            {
                return checked(value + step);
            }
            catch (OverflowException)
            {
                return step > T.Zero ? T.MaxValue : T.MinValue;
            }
        }

        /// <summary>Empty text clears the value; unreadable text is replaced by the current value.</summary>
        private void commitText()
        {
            if (_textBox == null)
            {
                return;
            }

            var text = _textBox.Text?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                Value = null;
            }
            else if (T.TryParse(text, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.CurrentCulture, out var parsed))
            {
                Value = parsed;
            }

            showValue();
        }

        private void showValue()
        {
            if (_textBox != null)
            {
                _textBox.Text = Value.HasValue ? Value.Value.ToString(FormatString, CultureInfo.CurrentCulture) : string.Empty;
            }
        }

        private static object coerceValue(DependencyObject d, object baseValue)
        {
            var upDown = (NumericUpDown<T>)d;
            if (!(baseValue is T value))
            {
                return baseValue;
            }

            if (upDown.Minimum.HasValue && value < upDown.Minimum.Value)
            {
                return upDown.Minimum.Value;
            }

            if (upDown.Maximum.HasValue && value > upDown.Maximum.Value)
            {
                return upDown.Maximum.Value;
            }

            return value;
        }

        private static void onValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var upDown = (NumericUpDown<T>)d;
            upDown.showValue();
            upDown.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        private static void onLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static ControlTemplate createTemplate()
        {
            var root = new FrameworkElementFactory(typeof(DockPanel));

            var buttons = new FrameworkElementFactory(typeof(UniformGrid));
            buttons.SetValue(UniformGrid.RowsProperty, 2);
            buttons.SetValue(DockPanel.DockProperty, Dock.Right);
            foreach (var (name, glyph) in new[] { ("PART_Up", "\u25B2"), ("PART_Down", "\u25BC") })
            {
                var button = new FrameworkElementFactory(typeof(RepeatButton), name);
                button.SetValue(ContentControl.ContentProperty, glyph);
                button.SetValue(FontSizeProperty, 6.0);
                button.SetValue(WidthProperty, 16.0);
                button.SetValue(PaddingProperty, new Thickness(0));
                button.SetValue(FocusableProperty, false);
                buttons.AppendChild(button);
            }

            root.AppendChild(buttons);

            var text = new FrameworkElementFactory(typeof(TextBox), "PART_TextBox");
            text.SetValue(TextBox.TextAlignmentProperty, TextAlignment.Right);
            text.SetValue(VerticalContentAlignmentProperty, VerticalAlignment.Center);
            root.AppendChild(text);

            return new ControlTemplate(typeof(NumericUpDown<T>)) { VisualTree = root };
        }
    }
}
