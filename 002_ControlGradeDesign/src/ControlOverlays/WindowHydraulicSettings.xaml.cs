/*
 * A WPF dialog that edits the hydraulic limits of the ContourBankData bound as its DataContext and
 * records whether the user chose to enable or disable hydraulics. Focusing a spinner or clicking
 * its about button shows only that input's help group, and preset buttons copy an indexed example
 * value into the bound data. Callers read EnableDisableChoice after the dialog closes, and every
 * close sends the time open and the choice to telemetry.
 */
namespace ControlOverlays
{
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using CommonWindows.HelperCode;
    using ControlOverlays.ContoursTool.ContourModels;
    using Xceed.Wpf.Toolkit;

    public partial class WindowHydraulicSettings
        : WindowBase
    {
        /// <summary>
        /// Track when this window opens to include
        /// time open in Telemetry upon close.
        /// </summary>
        private readonly DateTime _opened = DateTime.UtcNow;

        /// <summary>
        /// True to use hydrology, and false to ignore flow-rate farm equipment constraints.
        /// </summary>
        public bool? EnableDisableChoice;

        /// <summary>
        /// Initializes a new instance of the <see cref="WindowHydraulicSettings" /> window.
        /// </summary>
        /// <param name="owner">
        /// The parent that owns this window.
        /// </param>
        /// <param name="dataForContext">
        /// Slope limits for the working contour bank.
        /// </param>
        public WindowHydraulicSettings(
            Window owner,
            ContourBankData dataForContext)
        {
            // InitializeComponent has to run first, because every handler below reads or writes
            // named controls from the XAML.
            this.InitializeComponent();
            this.Owner = owner;
            this.PreviewKeyDown += this.windowHydraulicSettings_PreviewKeyDown;
            // The preset handlers cast DataContext back to ContourBankData and do nothing if the
            // cast fails.
            this.DataContext = dataForContext;

            // Make the first input box show the cursor when the window first opens.
            this.Loaded += (sender, e) => this.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));

            // Track time open with exit status in telemetery.
            this.Closed += this.windowHydraulicSettings_Closed;
        }

        /// <summary>
        /// Runs on every close, including Escape and the title-bar button, so EnableDisableChoice
        /// can still be null here.
        /// </summary>
        private void windowHydraulicSettings_Closed(object sender, EventArgs e)
        {
            const string Category = "Contour";
            const string Measure = "Close";
            const string Item = "Water";
            const string Bool = "Water";
            // Time open is measured from construction, not from the Loaded event.
            var span = DateTime.UtcNow - this._opened;
            // The nullable choice maps three ways: true gives "Enable", false gives "Disable", and
            // null (closed without either button) gives "Keep".
            var namedValues = new[]
            {
                "Choice",
                this.EnableDisableChoice == true ? "Enable" : this.EnableDisableChoice == false ? "Disable" : "Keep",
            };
            CommonLib.Telemetry.Obsolete_TrackFeature(Category, Measure, Item, Bool, span, namedValues);
        }

        private void windowHydraulicSettings_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // This handler is attached to PreviewKeyDown, so the window sees Escape before the
            // focused spinner does. Closing this way leaves both EnableDisableChoice and
            // DialogResult unset.
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Only the focused input's help group is shown; the other two are Hidden rather than
        /// Collapsed, so they keep their layout space.
        /// </summary>
        private void spinnerRainfall_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            this.setPresetsVisibility(true, false, false);
        }

        private void spinnerVelocity_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            this.setPresetsVisibility(false, false, true);
        }

        private void spinnerRoughness_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            this.setPresetsVisibility(false, true, false);
        }

        private void rainfallAbout_Click(object sender, RoutedEventArgs e)
        {
            // The first click only reveals the help group. Once it is visible, further clicks flip
            // between tab 0 and tab 1 (1 - 0 = 1, 1 - 1 = 0).
            if (this.groupHelpRainfall.Visibility == Visibility.Visible)
            {
                this.tabsRainfall.SelectedIndex = 1 - this.tabsRainfall.SelectedIndex;
            }

            this.setPresetsVisibility(true, false, false);
        }

        private void velocityAbout_Click(object sender, RoutedEventArgs e)
        {
            if (this.groupHelpVelocity.Visibility == Visibility.Visible)
            {
                this.tabsVelocity.SelectedIndex = 1 - this.tabsVelocity.SelectedIndex;
            }

            this.setPresetsVisibility(false, false, true);
        }

        private void roughnessAbout_Click(object sender, RoutedEventArgs e)
        {
            if (this.groupHelpRoughness.Visibility == Visibility.Visible)
            {
                this.tabsRoughness.SelectedIndex = 1 - this.tabsRoughness.SelectedIndex;
            }

            this.setPresetsVisibility(false, true, false);
        }

        /// <summary>
        /// The arguments are ordered rainfall, roughness, velocity, so the velocity callers pass
        /// (false, false, true) and the roughness callers pass (false, true, false).
        /// </summary>
        private void setPresetsVisibility(bool rainfall, bool roughness, bool velocity)
        {
            this.groupHelpRainfall.Visibility = rainfall ? Visibility.Visible : Visibility.Hidden;
            this.groupHelpRoughness.Visibility = roughness ? Visibility.Visible : Visibility.Hidden;
            this.groupHelpVelocity.Visibility = velocity ? Visibility.Visible : Visibility.Hidden;
        }

        private void buttonEnableHydraulics_Click(object sender, RoutedEventArgs e)
        {
            // The choice is stored before Close so the Closed handler logs "Enable" rather than
            // "Keep".
            this.EnableDisableChoice = true;
            this.DialogResult = true;
            this.Close();
        }

        private void buttonDisableHydraulics_Click(object sender, RoutedEventArgs e)
        {
            this.EnableDisableChoice = false;
            this.DialogResult = true;
            this.Close();
        }

        private void rainfallSetter_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the preset index as a string; for example, Tag "2" copies
            // ExampleRainfall[2] into RainfallMetersPerHour. A missing or non-numeric Tag does
            // nothing.
            if (this.DataContext is ContourBankData data && sender is Button button && button.Tag is string name && int.TryParse(name, out var n))
            {
                data.RainfallMetersPerHour = data.ExampleRainfall[n];
            }
        }

        private void velocitySetter_Click(object sender, RoutedEventArgs e)
        {
            // Same Tag-to-index rule as the rainfall presets, applied to the maximum flow velocity
            // examples.
            if (this.DataContext is ContourBankData data && sender is Button button && button.Tag is string name && int.TryParse(name, out var n))
            {
                data.MaxFlowVelocityMetersPerSecond = data.ExampleMaximumFlowVelocity[n];
            }
        }

        private void roughnessSetter_Click(object sender, RoutedEventArgs e)
        {
            // Same Tag-to-index rule, copying an ExampleRoughness entry into ManningsRoughness.
            if (this.DataContext is ContourBankData data && sender is Button button && button.Tag is string name && int.TryParse(name, out var n))
            {
                data.ManningsRoughness = data.ExampleRoughness[n];
            }
        }

        /// <summary>
        /// UseShellExecute hands the link's URI to the operating system's default handler, such as
        /// the browser, instead of treating it as a program path. The cast requires the sender to
        /// be a Hyperlink.
        /// </summary>
        private void uriOpenLinkInBrowser_Click(
            object sender,
            RoutedEventArgs e)
            => Process.Start(new ProcessStartInfo(((Hyperlink)sender).NavigateUri.ToString()) { UseShellExecute = true });
    }
}
