/*
 * A WPF dialog for designing plane-of-best-fit surfaces, whose DataContext supplies the data
 * object and its editor. On load it fills both balancing parameter sets from a cache, and its
 * buttons, selection-mode toggles and tab changes forward work to the editor. On close, the Ok
 * flag decides whether the designed surfaces are kept (resized and their properties cached) or
 * deleted. Either way, surface markings, the cut/fill surface and the warning layer are then
 * removed.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ControlOverlays.SurfaceDesign
{
    public partial class WindowSurfaceDesign : WindowBase
    {
        /// <summary>
        /// Set only by Ok, so closing by Cancel or any other route leaves it false and discards the
        /// designs.
        /// </summary>
        bool _dialogResultOk = false;

        #region Properties

        /// <summary>
        /// Both properties resolve on each access, so DataContext must be a PlaneOfBestFitData
        /// whose Editor is a PlaneOfBestFitEditor, or later handlers dereference null.
        /// </summary>
        PlaneOfBestFitData _data => DataContext as PlaneOfBestFitData;
        PlaneOfBestFitEditor _editor => _data.Editor as PlaneOfBestFitEditor;

        #endregion

        #region Constructor

        /// <summary>
        /// Set at construction; onClosed subtracts it to report how long the window stayed open.
        /// </summary>
        private DateTime _opened = DateTime.UtcNow;
        public WindowSurfaceDesign()
        {
            InitializeComponent();
            Loaded += windowSurfaceDesign_Loaded;
            Closed += onClosed;
        }

        private void windowSurfaceDesign_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing makes the cache population run only on the first load.
            Loaded -= windowSurfaceDesign_Loaded;

            Telemetry.Obsolete_TrackFeature("SurfaceDesign", "Open", "Window", "Window");

            CacheUtil.PopulateFromCache(_data.DesignParameters.Balancing);
            CacheUtil.PopulateFromCache(_data.DesignParameters.BalancingOmniFit);
        }
        #endregion

        #region Operations
        private void onClickOk(object sender, RoutedEventArgs args)
        {
            // Set before Close so onClosed sees it and keeps the designs.
            _dialogResultOk = true;

            Telemetry.Obsolete_TrackFeature("SurfaceDesign", "Apply", "Window", "Window");

            Close();
        }

        private void onClickCancel(object sender, RoutedEventArgs args)
        {
            //close and don't do anything
            Close();

            Telemetry.Obsolete_TrackFeature("SurfaceDesign", "Cancel", "Window", "Window");
        }

        private void onClosed(object sender, EventArgs args)
        {
            Telemetry.Obsolete_TrackFeature("SurfaceDesign", "Close", "Window", "Window", DateTime.UtcNow - _opened);

            //if OK clicked, don't delete designed surfaces
            if (!_dialogResultOk)
            {
                _editor.DeleteDesignedSurfaces();
            }
            else
            {
                _editor.ResizeRect(); //adjusts for elevations outside design boundary

                _editor.CacheProperties();
            }

            // Runs on both paths, after the keep-or-delete choice.
            _editor.UnmarkDesignedSurfaces();
            _editor.DeleteCutFillSurface();
            _editor.DeleteWarningLayer();
        }

        private void onClearActiveDesign(object sender, RoutedEventArgs args)
        { _editor.DeleteCurrentDesignSurface(); }

        private void onClearAllDesigns(object sender, RoutedEventArgs args)
        { _editor.DeleteDesignedSurfaces(); }

        private void onSelectModeChecked(object sender, RoutedEventArgs args)
        {
            // Compares the sender by reference to the three toggles; any other sender keeps the
            // current mode, which is still reported below.
            if (sender == buttonSelectBoundary)
            { _data.SelectionMode = SelectionMode.Boundary; }
            else if(sender ==  buttonSelectRegion)
            { _data.SelectionMode = SelectionMode.Region; }
            else if (sender == buttonSelectRegionPart)
            { _data.SelectionMode = SelectionMode.RegionPart; }

            Telemetry.Obsolete_TrackFeature("SurfaceDesign", "Select", "SelectionMode", "Window", new []{ "Choice", _data.SelectionMode.ToString() });
        }

        private void onTabSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            // Non-TabItem selections are ignored; the tab's Tag goes to the editor unchanged.
            if (tabcontrolFitInfo.SelectedItem is TabItem selectedTab)
            {
                _editor.OnTabSelectionChanged(selectedTab.Tag);
            }
        }
        #endregion
    }
}
