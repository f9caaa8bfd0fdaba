/*
 * Provides a WPF toolbar whose buttons each report a tool choice through one event, with per-tool
 * visibility, an enabled flag and an icon size exposed as dependency properties. A shared click
 * handler identifies the pressed button by reference, maps it to a ToolTypes member, and raises
 * ToolClickedEvent with a fresh ToolClickEventArgs. Nothing is raised when the toolbar has no
 * subscribers. The constructor loads the markup first and then makes the control its own data
 * context, so bindings without their own source resolve against the properties declared here.
 */
namespace MapperToolbar
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Members take implicit values 0 to 12 in declaration order, so Arrow is the value of an unset
    /// ToolTypes field and inserting a member renumbers every member after it.
    /// </summary>
    public enum ToolTypes
    {
        Arrow,
        Hand,
        Magnifier,
        MagnifierMinus,
        Expand,
        Crosshairs,
        FileCapture,
        GoogleEarth,
        ToggleLayers,
        SelectPoints,
        Ruler,
        Rotate,
        CSVExport,
    }

    /// <summary>
    /// Interaction logic for controltoolbar.xaml
    /// </summary>
    public partial class controlToolBar : ToolBar
    {
        /// <summary>
        /// Each registration pairs a name with a CLR wrapper below. The metadata default fixes the
        /// starting state: zoom out, layer toggling, point selection, CSV export and measuring
        /// start Collapsed, and the other visibility properties start Visible.
        /// </summary>
        public static readonly DependencyProperty ZoomInToolVisibilityProperty =
            DependencyProperty.Register("ZoomInToolVisibility", typeof(Visibility), typeof(controlToolBar),
                new UIPropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Collapsed rather than Hidden, so an element bound to this default takes no layout space
        /// at all.
        /// </summary>
        public static readonly DependencyProperty ZoomOutToolVisibilityProperty =
            DependencyProperty.Register("ZoomOutToolVisibility", typeof(Visibility), typeof(controlToolBar),
                new UIPropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty ZoomToFullToolVisibilityProperty =
            DependencyProperty.Register("ZoomToFullToolVisibility", typeof(Visibility), typeof(controlToolBar),
                new UIPropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Unlike its siblings this is a bool, defaulting to true, carrying an enabled state
        /// instead of a visibility.
        /// </summary>
        public static readonly DependencyProperty ZoomToFullToolIsEnabledProperty =
            DependencyProperty.Register("ZoomToFullToolIsEnabled", typeof(bool), typeof(controlToolBar),
                new UIPropertyMetadata(true));

        public static readonly DependencyProperty DragToolVisibilityProperty =
            DependencyProperty.Register("DragToolVisibility", typeof(Visibility), typeof(controlToolBar),
                new UIPropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty PointerToolVisibilityProperty =
            DependencyProperty.Register("PointerToolVisibility", typeof(Visibility), typeof(controlToolBar),
                new UIPropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty ToggleLayersVisibilityProperty =
            DependencyProperty.Register("ToggleLayersVisibility", typeof(Visibility), typeof(controlToolBar),
                new UIPropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty SelectPointsVisibilityProperty =
            DependencyProperty.Register("SelectPointsVisibility", typeof(Visibility), typeof(controlToolBar),
                new UIPropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty ToggleCrosshairsVisibilityProperty =
            DependencyProperty.Register("ToggleCrosshairsVisibility", typeof(Visibility), typeof(controlToolBar),
                new UIPropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty SnapshotToolVisibilityProperty =
         DependencyProperty.Register("SnapshotToolVisibility", typeof(Visibility), typeof(controlToolBar),
             new UIPropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty GoogleEarthToolVisibilityProperty =
       DependencyProperty.Register("GoogleEarthToolVisibility", typeof(Visibility), typeof(controlToolBar),
           new UIPropertyMetadata(Visibility.Visible));

        /// <summary>
        /// The underscores are part of the registered name, so bindings must use
        /// CSV_Export_Visibility exactly as written.
        /// </summary>
        public static readonly DependencyProperty CSV_Export_VisibilityProperty =
         DependencyProperty.Register("CSV_Export_Visibility", typeof(Visibility), typeof(controlToolBar),
             new UIPropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty MeasureToolVisibilityProperty =
            DependencyProperty.Register("MeasureToolVisibility", typeof(Visibility), typeof(controlToolBar),
                new UIPropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty RotateToolVisibilityProperty =
            DependencyProperty.Register("RotateToolVisibility", typeof(Visibility), typeof(controlToolBar),
                new UIPropertyMetadata(Visibility.Visible));

        /// <summary>
        /// The default is written as 24.0 because WPF requires the default's runtime type to match
        /// the registered type exactly. An int literal 24 would make registration throw when the
        /// type initializes.
        /// </summary>
        public static readonly DependencyProperty IconSizeProperty =
            DependencyProperty.Register("IconSize", typeof(double), typeof(controlToolBar),
            new UIPropertyMetadata(24.0));

        /// <summary>
        /// Signature for ToolClickedEvent subscribers; e.Tool holds the chosen tool.
        /// </summary>
        public delegate void OnToolClickedHandler(object sender, ToolClickEventArgs e);

        /// <summary>
        /// Raised by mapToolbarButton_Click with the toolbar itself, not the pressed button, as
        /// sender, so subscribers should read e.Tool rather than inspect the sender.
        /// </summary>
        public event OnToolClickedHandler ToolClickedEvent;

        public controlToolBar()
        {
            // Creates the child elements and assigns the named button fields that the click
            // handler compares against. Without this call those fields stay null.
            this.InitializeComponent();

            // Set after InitializeComponent so that bindings lacking a source of their own resolve
            // against this control's dependency properties.
            this.DataContext = this;
        }


        /// <summary>
        /// Compares the sender by reference against the named button fields in a fixed if/else
        /// order and raises at most one event per click. For example, a click on buttonMapDrag
        /// raises ToolClickedEvent with Tool = Hand, while a sender matching none of the thirteen
        /// fields raises nothing.
        /// </summary>
        private void mapToolbarButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // With no subscribers the handler returns before any comparison, because invoking a
            // null event delegate would throw NullReferenceException.
            if (this.ToolClickedEvent == null)
            {
                return;
            }

            if (sender == this.buttonMapMagnify)
            {
                this.ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.Magnifier));
            }
            else if (sender == this.buttonMapMagnifyMinus)
            {
                this.ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.MagnifierMinus));
            }
            else if (sender == this.buttonMapDrag)
            {
                // Button and tool names differ here and in later branches: drag reports Hand,
                // pointer reports Arrow, zoom to full reports Expand, and measure reports Ruler.
                this.ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.Hand));
            }
            else if (sender == this.buttonMapPointer)
            {
                this.ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.Arrow));
            }
            else if (sender == this.buttonMapZoomToFull)
            {
                this.ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.Expand));
            }
            else if (sender == this.buttonToggleCrosshairs)
            {
                this.ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.Crosshairs));
            }
            else if (sender == this.buttonFileCapture)
            {
                // The file-capture button reports FileCapture, while the property controlling its
                // visibility is named SnapshotToolVisibility.
                this.ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.FileCapture));
            }
            else if (sender == this.buttonGoogleEarth)
            {
                this.ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.GoogleEarth));
            }
            else if (sender == this.buttonToggleLayers)
            {
                this.ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.ToggleLayers));
            }
            else if (sender == this.buttonSelectPoints)
            {
                this.ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.SelectPoints));
            }
            else if (sender == this.buttonMeasure)
            {
                this.ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.Ruler));
            }
            else if (sender == this.buttonRotate)
            {
                this.ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.Rotate));
            }
            else if (sender == this.buttonCSVExport)
            {
                // CSVExport is the last branch; a new tool needs both an enum member and a branch
                // here, or its button click raises nothing.
                this.ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.CSVExport));
            }
        }

        /// <summary>
        /// WPF markup and bindings call GetValue and SetValue directly rather than going through
        /// these wrappers. Any logic added to a setter would therefore be skipped for them, so each
        /// wrapper should stay a single call.
        /// </summary>
        public Visibility ZoomInToolVisibility
        {
            get { return (Visibility)this.GetValue(ZoomInToolVisibilityProperty); }
            set { this.SetValue(ZoomInToolVisibilityProperty, value); }
        }
        public Visibility ZoomOutToolVisibility
        {
            get { return (Visibility)this.GetValue(ZoomOutToolVisibilityProperty); }
            set { this.SetValue(ZoomOutToolVisibilityProperty, value); }
        }

        public Visibility ZoomToFullToolVisibility
        {
            get { return (Visibility)this.GetValue(ZoomToFullToolVisibilityProperty); }
            set { this.SetValue(ZoomToFullToolVisibilityProperty, value); }
        }

        /// <summary>
        /// The cast succeeds because the property is registered as bool with a bool default;
        /// SetValue rejects values of any other type.
        /// </summary>
        public bool ZoomToFullToolIsEnabled
        {
            get { return (bool)this.GetValue(ZoomToFullToolIsEnabledProperty); }
            set { this.SetValue(ZoomToFullToolIsEnabledProperty, value); }
        }

        public Visibility DragToolVisibility
        {
            get { return (Visibility)this.GetValue(DragToolVisibilityProperty); }
            set { this.SetValue(DragToolVisibilityProperty, value); }
        }

        public Visibility PointerToolVisibility
        {
            get { return (Visibility)this.GetValue(PointerToolVisibilityProperty); }
            set { this.SetValue(PointerToolVisibilityProperty, value); }
        }

        public Visibility ToggleLayersVisibility
        {
            get { return (Visibility)this.GetValue(ToggleLayersVisibilityProperty); }
            set { this.SetValue(ToggleLayersVisibilityProperty, value); }
        }

        public Visibility SelectPointsVisibility
        {
            get { return (Visibility)this.GetValue(SelectPointsVisibilityProperty); }
            set { this.SetValue(SelectPointsVisibilityProperty, value); }
        }

        public Visibility ToggleCrosshairsVisibility
        {
            get { return (Visibility)this.GetValue(ToggleCrosshairsVisibilityProperty); }
            set { this.SetValue(ToggleCrosshairsVisibilityProperty, value); }
        }

        public Visibility SnapshotToolVisibility
        {
            get { return (Visibility)this.GetValue(SnapshotToolVisibilityProperty); }
            set { this.SetValue(SnapshotToolVisibilityProperty, value); }
        }

        public Visibility GoogleEarthToolVisibility
        {
            get { return (Visibility)this.GetValue(GoogleEarthToolVisibilityProperty); }
            set { this.SetValue(GoogleEarthToolVisibilityProperty, value); }
        }

        /// <summary>
        /// The wrapper name must match the registered name character for character, underscores
        /// included, for the two to stay linked.
        /// </summary>
        public Visibility CSV_Export_Visibility
        {
            get { return (Visibility)this.GetValue(CSV_Export_VisibilityProperty); }
            set { this.SetValue(CSV_Export_VisibilityProperty, value); }
        }

        public Visibility MeasureToolVisibility
        {
            get { return (Visibility)this.GetValue(MeasureToolVisibilityProperty); }
            set { this.SetValue(MeasureToolVisibilityProperty, value); }
        }

        public Visibility RotateToolVisibility
        {
            get { return (Visibility)this.GetValue(RotateToolVisibilityProperty); }
            set { this.SetValue(RotateToolVisibilityProperty, value); }
        }

        /// <summary>
        /// SetValue rejects any value that is not a double, such as a boxed int, so callers setting
        /// this in code must pass a double like 32.0.
        /// </summary>
        public double IconSize
        {
            get { return (double)this.GetValue(IconSizeProperty); }
            set { this.SetValue(IconSizeProperty, value); }
        }

        public bool SwapZoomPolarityEverySecondClick { get; set; }
        public bool SwapPointerAndPanEverySecondClick { get; set; }
    }
}
