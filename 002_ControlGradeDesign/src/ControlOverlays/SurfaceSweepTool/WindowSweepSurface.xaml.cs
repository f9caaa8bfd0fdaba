using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommonWindows.HelperCode;
using MapLib.Design_Tools;

namespace ControlOverlays.SurfaceSweepTool
{
    /// <summary>
    /// The window of the sweep surface tool: the lines and their cross-sections, the surface and
    /// the balance they are designed to, and the statistics of the selected line. OK keeps the
    /// design; closing otherwise removes what it made.
    /// </summary>
    public partial class WindowSweepSurface : WindowBase
    {
        private bool _persisted;

        public WindowSweepSurface()
        {
            InitializeComponent();
            Closing += onClosing;
            Closed += onClosed;
        }

        public SweepSurfaceStatsFormat[] StatsFormats { get; } = (SweepSurfaceStatsFormat[])Enum.GetValues(typeof(SweepSurfaceStatsFormat));

        private SweepSurfaceOverlay _data => DataContext as SweepSurfaceOverlay;

        private SweepSurfaceEditor _editor => _data?.Editor as SweepSurfaceEditor;

        private async void buttonApply_Click(object sender, RoutedEventArgs e)
        {
            if (_editor != null)
                await _editor.ApplyDesignAsync(showBusyIndicator: true);
        }

        private async void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            if (_editor != null)
                await _editor.PersistChangesAsync();
            _persisted = true;
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void onClosing(object sender, CancelEventArgs e)
        {
            _data?.BusyStatus.Cancel();
        }

        private void onClosed(object sender, EventArgs e)
        {
            // Without OK the surfaces and guides the tool made go.
            if (!_persisted)
                _editor?.DeleteDesignedSurfaces();
            else
                _editor?.DeleteCutFillSurface();
            _editor?.StopEditingDrain();
        }

        private void buttonBalance_Click(object sender, RoutedEventArgs e)
        {
            if (_data == null)
                return;
            // A copy is edited, so Cancel leaves the balance as it was.
            var model = _data.Balance.Clone();
            var window = new CommonWindows.WindowDirtBalancingOptions { Owner = this, DataContext = model };
            if (window.ShowDialog() == true)
                model.CopyTo(_data.Balance);
        }

        private void buttonAddLine_Click(object sender, RoutedEventArgs e)
        {
            _data?.AddSweepLine();
        }

        private void buttonDeleteLine_Click(object sender, RoutedEventArgs e)
        {
            if (_data?.SelectedSweepLine != null)
                _data.SweepLines.Remove(_data.SelectedSweepLine);
        }

        private void buttonAddProfile_Click(object sender, RoutedEventArgs e)
        {
            var line = _data?.SelectedSweepLine;
            if (line == null)
                return;
            // A copy of the selected cross-section, half way to the next one (or the line's end).
            var selected = line.SelectedSweepProfile;
            var profile = selected?.Clone<SweepProfileWithDrainByNumbers>() ?? new SweepProfileWithDrainByNumbers(new Point(-2.5, -1.0), new Point(2.5, -1.0));
            double from = selected?.Distance ?? 0;
            var next = line.Profiles.Where(p => p.Distance > from).Select(p => p.Distance).DefaultIfEmpty(line.SelectedLineLength).Min();
            profile.Distance = from + Math.Max(0, next - from) / 2;
            profile.Name = SweepProfile.DEFAULT_PROFILE_NAME + " " + (line.Profiles.Count + 1);
            line.Profiles.Add(profile);
            line.SelectedSweepProfile = profile;
        }

        private void buttonDeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            var line = _data?.SelectedSweepLine;
            // A line always keeps one cross-section.
            if (line?.SelectedSweepProfile != null && line.Profiles.Count > 1)
                line.Profiles.Remove(line.SelectedSweepProfile);
        }

        private void buttonCopyStats_Click(object sender, RoutedEventArgs e)
        {
            var stats = _data?.SelectedSweepLine?.Stats;
            if (!string.IsNullOrEmpty(stats))
                Clipboard.SetText(stats);
        }
    }
}
