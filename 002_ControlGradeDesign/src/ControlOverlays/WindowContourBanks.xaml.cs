/*
 * Runs the contour banks tool window. Its DataContext is a ContourBankData, and its editor is that
 * data's Editor cast to ContourBankEditor. Both are looked up on every use, so a handler that
 * finds either one null does nothing. On load the window tells the editor it is open, picks a
 * surface, makes sure one contour set exists and asks for an update. The buttons change the data's
 * sets, contours, stop lines and cross-sections, or start the editor's apply, dirt balance and
 * save work. On close, an unsaved design is deleted, and when an editor exists its cut/fill
 * surfaces are deleted and it is cleared.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommonWindows.HelperCode;
using ControlOverlays.ContoursTool.ContourModels;
using MapLib.Design_Tools;

namespace ControlOverlays
{
    /// <summary>
    /// The window of the contour banks tool: the contour sets and their contours, the
    /// cross-section of the selected bank, the dirt it moves along its length, and the
    /// statistics and water windows. OK keeps the design; closing otherwise removes what it made.
    /// </summary>
    public partial class WindowContourBanks : WindowBase
    {
        /// <summary>
        /// Set only by OK, after a save that was not cancelled or when there is no editor. onClosed
        /// reads it to decide whether the designed surfaces stay.
        /// </summary>
        private bool _persisted;
        /// <summary>
        /// The single statistics window, reused while it is open. Its Closed handler sets this back
        /// to null, so the next Stats click makes a new window.
        /// </summary>
        private WindowContourInfo _statsWindow;

        public WindowContourBanks()
        {
            InitializeComponent();
            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
            // The import/export chart runs along the contour as the user measures it, and the
            // point the mouse is over is marked on the map.
            importExportProfile.DistanceConverter = (sweepDistance, contour) =>
                ContourSweepDistance.ConvertBack(contour, _data?.SelectedContourSet?.IsUphill ?? true, sweepDistance);
            // Each change of this chart's DirtBalanceMarkerDistance redraws the map marker named
            // "Import/Export" at that distance on the chart's FocusContour. When no editor exists,
            // nothing is drawn.
            DependencyPropertyDescriptor.FromProperty(ctrlInputExportProfile.DirtBalanceMarkerDistanceProperty, typeof(ctrlInputExportProfile))
                .AddValueChanged(importExportProfile, (s, e) =>
                    _editor?.drawPositionMarker("Import/Export", importExportProfile.DirtBalanceMarkerDistance, importExportProfile.FocusContour));
        }

        /// <summary>
        /// Read from DataContext on every use, so it is null until a ContourBankData is set, and it
        /// follows any later change of DataContext.
        /// </summary>
        private ContourBankData _data => DataContext as ContourBankData;

        /// <summary>
        /// Null when there is no data or when its Editor is not a ContourBankEditor; each caller
        /// checks for that.
        /// </summary>
        private ContourBankEditor _editor => _data?.Editor as ContourBankEditor;

        private void onLoaded(object sender, RoutedEventArgs e)
        {
            if (_data == null)
                return;
            // The editor follows the data's changes from here on, so what is set up below is
            // traced and drawn.
            _editor?.OnControlWindowLoaded();
            // A surface already chosen is kept. Otherwise the surface under the start lines is
            // taken, and failing that the first active real surface, which can still leave null.
            if (_data.SelectedSurface == null)
                _data.SelectedSurface = _data.FindSurfaceUnderStartLines() ?? _data.ElevationLayers?.GetActiveRealSurfaces().FirstOrDefault();
            // A new tool starts with one contour set, so there is something to edit.
            if (_data.ContourSets.Count == 0)
                _data.AddContourSet();
            // The chart samples every half raster cell; for example, a 1 m cell gives a pixel
            // width of 0.5. Without a raster store the chart keeps its own width.
            if (_data.SelectedSurfaceRasterStore != null)
                importExportProfile.PixelWidth = _data.SelectedSurfaceRasterStore.CellWidth / 2;
            // Runs after the surface and the set are in place, so the first update uses them.
            _editor?.Update();
        }

        private void onClosing(object sender, CancelEventArgs e)
        {
            // Running work is cancelled before the editor is told that the window is closing.
            _data?.BusyStatus.Cancel();
            _editor?.OnControlWindowClosing();
        }

        private void onClosed(object sender, EventArgs e)
        {
            // The statistics window is owned by this one and closes with it.
            _statsWindow?.Close();
            if (_editor == null)
                return;
            // Without OK the surfaces and guides the tool made go.
            if (!_persisted)
                _editor.DeleteDesignedSurfacesAndTemporaryOverlays();
            // Cut/fill surfaces are removed whether or not the design was kept.
            _editor.DeleteCutFillSurfaces();
            _editor.Clear();
        }

        private async void buttonApply_Click(object sender, RoutedEventArgs e)
        {
            if (_editor != null)
                await _editor.ApplyContourDesignAsync(true);
        }

        private async void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            if (_editor != null)
            {
                await _editor.PersistChangesAsync();
                // A cancelled save leaves the window open and _persisted false, so a later close
                // still deletes the design.
                if (_data.BusyStatus.IsCancelled)
                    return;
            }
            _persisted = true;
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void buttonStats_Click(object sender, RoutedEventArgs e)
        {
            if (_data == null || _editor == null)
                return;
            // Created once, then shown again on later clicks while it stays open.
            if (_statsWindow == null)
            {
                _statsWindow = new WindowContourInfo { Owner = this, DataContext = _data };
                _statsWindow.Closed += (s, a) =>
                {
                    _data.StatsWindowOpen = false;
                    _statsWindow = null;
                };
            }
            // All four groups of statistics are refreshed on every click, so a window that is
            // already open also shows current figures.
            _data.StatsWindowOpen = true;
            _editor.UpdateContoursGeometryStatsInfo();
            _editor.UpdateCutFillStatsInfo();
            _editor.UpdateWaterStatsInfo();
            _editor.UpdateSectionStatsInfo();
            _statsWindow.Show();
            _statsWindow.Activate();
        }

        private void buttonWater_Click(object sender, RoutedEventArgs e)
        {
            if (_data == null)
                return;
            var window = new WindowHydraulicSettings(this, _data);
            // HydraulicsEnabled changes only on an OK result with a choice made; a null choice
            // leaves it as it was.
            if (window.ShowDialog() == true && window.EnableDisableChoice is bool enabled)
                _data.HydraulicsEnabled = enabled;
        }

        private async void buttonBalanceDirt_Click(object sender, RoutedEventArgs e)
        {
            if (_editor != null)
                await _editor.ApplyDirtExport(true, _data.ShowCutFillSurface);
        }

        private void buttonAddSet_Click(object sender, RoutedEventArgs e)
        {
            _data?.AddContourSet();
        }

        private void buttonDeleteSet_Click(object sender, RoutedEventArgs e)
        {
            // One set always stays, to edit.
            if (_data?.SelectedContourSet != null && _data.ContourSets.Count > 1)
                _data.ContourSets.Remove(_data.SelectedContourSet);
        }

        private void buttonAddContour_Click(object sender, RoutedEventArgs e)
        {
            _data?.SelectedContourSet?.AddContour(1);
        }

        private void buttonDeleteContour_Click(object sender, RoutedEventArgs e)
        {
            var set = _data?.SelectedContourSet;
            if (set?.SelectedContour != null)
            {
                set.Contours.Remove(set.SelectedContour);
                // The selection moves to the first remaining contour, or to null when the set is
                // now empty.
                set.SelectedContour = set.Contours.FirstOrDefault();
            }
        }

        private void buttonAddStopLine_Click(object sender, RoutedEventArgs e)
        {
            _data?.AddStopLine();
        }

        private void buttonDeleteStopLine_Click(object sender, RoutedEventArgs e)
        {
            // Removes the stop line added last. With no data the comparison is false, so nothing
            // happens.
            if (_data?.StopLines.Count > 0)
            {
                _data.StopLines.RemoveAt(_data.StopLines.Count - 1);
                _editor?.Update();
            }
        }

        private void buttonAddProfile_Click(object sender, RoutedEventArgs e)
        {
            var contour = _data?.SelectedContourSet?.SelectedContour;
            if (contour == null)
                return;
            // A copy of the shown cross-section, a little further along the contour.
            var shown = profilesList.SelectedItem as SweepProfile;
            // With no cross-section selected, a default profile is placed at distance 20.
            // Otherwise the copy sits 20 further along than the one shown, so 35 becomes 55.
            var profile = shown?.Clone() ?? Contour.CreateDefaultProfile();
            profile.UserEnteredContourDistance = (shown?.UserEnteredContourDistance ?? 0) + 20;
            // Named after the count the list will have; for example, a bank's fourth profile gets
            // the default name followed by 4.
            profile.Name = SweepProfile.DEFAULT_PROFILE_NAME + " " + (contour.SweepLine.Profiles.Count + 1);
            contour.SweepLine.Profiles.Add(profile);
            // The sweep line is rebuilt for the set's direction before the new profile is selected
            // in the list.
            contour.UpdateSweepLine(_data.SelectedContourSet.IsUphill);
            profilesList.SelectedItem = profile;
        }

        private void buttonDeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            var contour = _data?.SelectedContourSet?.SelectedContour;
            // A bank always keeps one cross-section.
            if (contour != null && profilesList.SelectedItem is SweepProfile profile && contour.SweepLine.Profiles.Count > 1)
            {
                // The first cross-section is selected after the removal, so the list is never left
                // without a selection.
                contour.SweepLine.Profiles.Remove(profile);
                profilesList.SelectedIndex = 0;
            }
        }
    }
}
