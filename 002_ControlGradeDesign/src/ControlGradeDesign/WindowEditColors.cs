/*
 * A dialog that edits a copy of the shared color scheme settings. On load it copies the
 * singleton's values into a fresh Settings object, which the controls bind to through DataContext.
 * Only OK writes those values back to the singleton and clears Cancelled. ZeroCutFillRange is
 * doubled on the way in and halved on the way out, so the dialog shows twice the stored value: a
 * stored 0.05 displays as 0.1, and entering 0.3 stores 0.15.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using System.Windows;
using System.Windows.Controls;

namespace ControlGradeDesign
{
    /// <summary>
    /// Interaction logic for WindowEditColors.xaml
    /// </summary>
    public partial class WindowEditColors : WindowBase
    {
        #region Constructor

        public WindowEditColors()
        {
            InitializeComponent();
            // Each combo box lists every value of its enum, so the choices follow the enum
            // definitions.
            comboBoxCutFillColor.ItemsSource = System.Enum.GetValues(typeof(LorvaLioCutFillColorSchemesV2));
            comboBoxSurfaceColor.ItemsSource = System.Enum.GetValues(typeof(LorvaLioSurfaceColorSchemesV2));
            // Starts true so that any way of closing other than OK reports a cancellation.
            Cancelled = true;
            DataContext = this;
            Loaded += windowEditUnits_Loaded;
        }
        #endregion

        public static readonly DependencyProperty SettingsProperty =
            DependencyProperty.Register(
                nameof(Settings),
                typeof(ColorSchemeSettings),
                typeof(WindowEditColors),
                new PropertyMetadata()
                );
        public ColorSchemeSettings Settings
        {
            get { return (ColorSchemeSettings)GetValue(SettingsProperty); }
            set { SetValue(SettingsProperty, value); }
        }
        void windowEditUnits_Loaded(object sender, RoutedEventArgs e)
        {
            // A separate object, so edits made in the dialog leave the singleton unchanged until
            // OK is pressed.
            Settings = new ColorSchemeSettings();
            Settings.CutFillColorScheme 
                = ColorSchemeSettings.Instance.CutFillColorScheme;
            Settings.SurfaceColorSchemeV2 
                = ColorSchemeSettings.Instance.SurfaceColorSchemeV2;
            Settings.ZeroCutFillRange 
                = ColorSchemeSettings.Instance.ZeroCutFillRange * 2d;
            Settings.RegionLineColor
                = ColorSchemeSettings.Instance.RegionLineColor;
        }

        private void onClose_Click(object sender, RoutedEventArgs e)
        {
            // Closes without copying anything back, leaving Cancelled true.
            Close();
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            Cancelled = false;
            ColorSchemeSettings.Instance.CutFillColorScheme
                = Settings.CutFillColorScheme;
            ColorSchemeSettings.Instance.SurfaceColorSchemeV2
                = Settings.SurfaceColorSchemeV2;
            // Halving undoes the doubling applied on load, so an unchanged value round-trips
            // exactly.
            ColorSchemeSettings.Instance.ZeroCutFillRange
                = Settings.ZeroCutFillRange / 2d;
            ColorSchemeSettings.Instance.RegionLineColor
                = Settings.RegionLineColor;
            Close();
        }
        public bool Cancelled { get; set; }
    }
}
