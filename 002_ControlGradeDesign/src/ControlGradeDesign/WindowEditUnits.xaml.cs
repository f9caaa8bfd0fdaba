/*
 * Binds its combo boxes to Settings, a dependency property holding a private copy of the given
 * UnitsSettings. Only buttonOk_Click copies the five unit choices back into the target and clears
 * Cancelled, so closing the window any other way leaves the target as it was and Cancelled true.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlGradeDesign.HelperCode;
using System;
using System.Windows;

namespace ControlGradeDesign
{
    /// <summary>
    /// Edits the units the program shows values in (Edit > Units). The edits go into a copy; OK
    /// writes them into the settings given.
    /// </summary>
    public partial class WindowEditUnits : WindowBase
    {
        private readonly UnitsSettings _target;

        public static readonly DependencyProperty SettingsProperty =
            DependencyProperty.Register(nameof(Settings), typeof(UnitsSettings), typeof(WindowEditUnits), new PropertyMetadata());

        public WindowEditUnits(UnitsSettings target)
        {
            InitializeComponent();
            // A null target throws here, after the XAML is loaded but before any combo box gets
            // its items.
            _target = target ?? throw new ArgumentNullException(nameof(target));
            // Stays true unless OK is pressed.
            Cancelled = true;
            comboBoxLength.ItemsSource = Enum.GetValues(typeof(LengthTypes));
            comboBoxArea.ItemsSource = Enum.GetValues(typeof(AreaTypes));
            comboBoxVolume.ItemsSource = Enum.GetValues(typeof(SolidVolumeTypes));
            // Water depth offers the same LengthTypes values as length, but is stored in its own
            // WaterDepthType field.
            comboBoxWaterDepth.ItemsSource = Enum.GetValues(typeof(LengthTypes));
            comboBoxIrrigationVolume.ItemsSource = Enum.GetValues(typeof(LiquidVolumeTypes));
            Settings = copy(target);
            DataContext = this;
        }

        public UnitsSettings Settings
        {
            get { return (UnitsSettings)GetValue(SettingsProperty); }
            set { SetValue(SettingsProperty, value); }
        }

        public bool Cancelled { get; set; }

        /// <summary>
        /// Copies field by field. A unit setting added to UnitsSettings must also be added here and
        /// in buttonOk_Click, or the window would start it at its default and never write it back.
        /// </summary>
        private static UnitsSettings copy(UnitsSettings source)
        {
            return new UnitsSettings
            {
                AreaType = source.AreaType,
                LengthType = source.LengthType,
                VolumeType = source.VolumeType,
                WaterDepthType = source.WaterDepthType,
                IrrigationVolumeType = source.IrrigationVolumeType,
            };
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            Cancelled = false;
            // Writes into the existing target object instead of replacing it, so every holder of
            // that reference sees the new units.
            _target.AreaType = Settings.AreaType;
            _target.LengthType = Settings.LengthType;
            _target.VolumeType = Settings.VolumeType;
            _target.WaterDepthType = Settings.WaterDepthType;
            _target.IrrigationVolumeType = Settings.IrrigationVolumeType;
            Close();
        }

        private void onClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
