using System.Windows;

namespace ControlGradeDesign.Actions.Surfaces
{
    /// <summary>
    /// A window that prompts for elevation data units.
    /// </summary>
    public partial class ElevationUnitsWindow
    {
        /// <summary>
        /// The ElevationUnitsWindow.LayerName dependency property.
        /// </summary>
        public static readonly DependencyProperty LayerNameProperty = DependencyProperty.Register(nameof(LayerName), typeof(string), typeof(ElevationUnitsWindow));

        /// <summary>
        /// The ElevationUnitsWindow.DataUnits dependency property.
        /// </summary>
        public static readonly DependencyProperty DataUnitsProperty = DependencyProperty.Register(nameof(DataUnits), typeof(Units), typeof(ElevationUnitsWindow), new UIPropertyMetadata(Units.Meters));

        /// <summary>
        /// Constructs a ElevationUnitsWindow.
        /// </summary>
        public ElevationUnitsWindow() : this("?")
        {
        }

        /// <summary>
        /// Constructs a ElevationUnitsWindow.
        /// </summary>
        public ElevationUnitsWindow(string layerName)
        {
            InitializeComponent();
            // The window is its own DataContext so the XAML binding on LayerName reaches the
            // property.
            DataContext = this;
            // The parameterless constructor passes "?", which is shown in place of a layer name.
            LayerName = layerName;
        }

        /// <summary>
        /// The layer name.
        /// </summary>
        public string LayerName { get { return (string)GetValue(LayerNameProperty); } set { SetValue(LayerNameProperty, value); } }

        /// <summary>
        /// The data units.
        /// </summary>
        public Units DataUnits { get { return (Units)GetValue(DataUnitsProperty); } set { SetValue(DataUnitsProperty, value); } }

        private void onOk(object sender, RoutedEventArgs args)
        {
            // DialogResult is never set, so ShowDialog returns false however the window closes.
            Close();
        }
    }
}
