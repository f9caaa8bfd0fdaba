/*
 * Control window for choosing a wetting front elevation between a minimum and a maximum; it
 * reports each chosen value through the CreateWettingFront event. The value is reported when the
 * elevation property is set, through its coercion callback, and again when the create command
 * runs; the cancel button only closes the window. Once loaded, the root grid's DataContext is the
 * window itself, so its bindings resolve against these dependency properties.
 */
using CommonWindows.HelperCode;
using System;
using System.Windows;
using System.Windows.Input;

namespace ControlWettingFront
{
    public partial class WindowWettingFrontControls : WindowBase
    {
        #region Member variables
        public static RoutedUICommand CreateWettingFrontCommand = new RoutedUICommand("CreateWettingFrontCommand", "CreateWettingFrontCommand", typeof(WindowWettingFrontControls));
        #endregion
        #region Dependency Properties

        public static readonly DependencyProperty ElevationMinimumProperty = DependencyProperty.Register("ElevationMinimum", typeof(double), typeof(WindowWettingFrontControls), new UIPropertyMetadata(0.0));
        public static readonly DependencyProperty ElevationMaximumProperty = DependencyProperty.Register("ElevationMaximum", typeof(double), typeof(WindowWettingFrontControls), new UIPropertyMetadata(0.0));
        /// <summary>
        /// The third argument is a coerce-value callback, not a change callback, so it runs
        /// whenever the property is set and its return value becomes the stored value.
        /// </summary>
        public static readonly DependencyProperty WettingFrontElevationProperty = DependencyProperty.Register("WettingFrontElevation", typeof(double), typeof(WindowWettingFrontControls), new FrameworkPropertyMetadata(0.0, null, OnWettingFrontElevationPropertyChanged));

        public double ElevationMinimum
        {
            get { return (double)GetValue(ElevationMinimumProperty); }
            set { SetValue(ElevationMinimumProperty, value); }
        }

        public double ElevationMaximum
        {
            get { return (double)GetValue(ElevationMaximumProperty); }
            set { SetValue(ElevationMaximumProperty, value); }
        }

        public double WettingFrontElevation
        {
            get { return (double)GetValue(WettingFrontElevationProperty); }
            set { SetValue(WettingFrontElevationProperty, value); }
        }

        /// <summary>
        /// Returns the value unchanged, so nothing is clamped to the minimum or maximum; its only
        /// effect is to raise CreateWettingFront with the new value.
        /// </summary>
        public static object OnWettingFrontElevationPropertyChanged(DependencyObject d, object value)
        {
            (d as WindowWettingFrontControls).WettingFrontElevationChanged((double)value);
            return value;
        }

        public static readonly DependencyProperty SubmergedAreaProperty = DependencyProperty.Register("SubmergedArea", typeof(double), typeof(WindowWettingFrontControls), new UIPropertyMetadata(0.0));

        public double SubmergedArea
        {
            get { return (double)GetValue(SubmergedAreaProperty); }
            set { SetValue(SubmergedAreaProperty, value); }
        }
        #endregion
        #region Construction

        public WindowWettingFrontControls(double minimum, double maximum)
        {
            this.InitializeComponent();

            // Set here, before Loaded, so the starting elevation computed there can use them.
            ElevationMinimum = minimum;
            ElevationMaximum = maximum;

            this.Loaded += WindowWettingFrontControls_Loaded;
        }

        private void WindowWettingFrontControls_Loaded(object sender, EventArgs e)
        {
            // The handler detaches itself on first run, so a later Loaded does not reset the
            // elevation.
            this.Loaded -= WindowWettingFrontControls_Loaded;
            RootGrid.DataContext = this;

            // Starts 10% of the way up the range: a minimum of 100 and a maximum of 200 give 110.
            // This assignment already raises CreateWettingFront if a handler is attached by then.
            WettingFrontElevation = ElevationMinimum + (ElevationMaximum - ElevationMinimum) * 0.1;
        }

        #endregion
        #region Events

        public delegate void CreateWettingFrontEventHandler(object sender, double elevation);
        public event CreateWettingFrontEventHandler CreateWettingFront;

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CreateWettingFrontCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            // With no subscriber, the command does nothing.
            if (CreateWettingFront != null)
            {
                CreateWettingFront.Invoke(this, WettingFrontElevation);
            }
        }

        private void CreateWettingFrontCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The create command is always enabled.
            e.CanExecute = true;
        }
        private void WettingFrontElevationChanged(double value)
        {
            if (CreateWettingFront != null)
            {
                CreateWettingFront.Invoke(this, value);
            }
        }

        #endregion
    }
}
