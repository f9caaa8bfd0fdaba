/*
 * Edits a dam overlay, which serves as the window's DataContext, through that overlay's editor. On
 * load, the window snapshots the sweep line, turns on sweep-line change tracking and selects the
 * first profile. OK saves through the editor and then closes; any other close asks for
 * confirmation first. Once a close goes ahead, tracking stops and busy work is cancelled. After
 * closing, an unconfirmed session deletes its designed surfaces and guides, and every session
 * deletes the cut/fill surface and detaches the plot model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlGradeDesign.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using MapLib.Design_Tools;
using Xceed.Wpf.Toolkit;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowDamControls.xaml
    /// </summary>
    public partial class WindowDamControls
        : WindowBase
    {
        /// <summary>
        /// Set to true only by the OK handler; onClosing reads it to skip the prompt, the Closed
        /// handler reads it to keep designed surfaces, and the type selector reads it too.
        /// </summary>
        public bool DialogResultOk;

        /// <summary>
        /// True from the start of a close until the user declines the prompt, which resets it;
        /// exposed through IsClosing.
        /// </summary>
        bool _isClosing = false;

        public WindowDamControls()
        {
            InitializeComponent();

            Closing += onClosing;
            Closed += windowDamControls_Closed;
            Loaded += windowDamControls_Loaded;

            DialogResultOk = false;

            DataContextChanged += (s, ee) =>
            {
                if (_data != null)
                {
                    // The title is built from the overlay's type, giving for example "Borrow Pit
                    // Dam Creator", with two spaces.
                    Title = (_data.IsBorrowPitDam ? "Borrow Pit" : "Full Cut") + "  Dam Creator";
                }
            };
        }


        void onClosing(object sender, CancelEventArgs e)
        {
            _isClosing = true;
            // The prompt appears only when OK was not pressed; answering No cancels the close and
            // clears the closing flag again.
            if (!DialogResultOk
                && System.Windows.MessageBox.Show("Are you sure you want to cancel this window? Any edits will be lost.", "Careful...", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
            {
                e.Cancel = true;
                _isClosing = false;
            }

            // Runs only when the close goes ahead, undoing the change tracking that Loaded
            // switched on.
            if (!e.Cancel)
            {
                _editor.setSweepLinePropertyChange(false);
                _data.BusyStatus.Cancel();
            }
        }



        void windowDamControls_Loaded(object sender, RoutedEventArgs e)
        {
            _editor.drawRotatePointAndProfileWidth();
            // The snapshot is taken before tracking is switched on, so it holds the sweep line as
            // it was when the window opened.
            _data.OldSweepLine = _editor.cloneSweepLineWithProfileTag(_data.SweepLine);

            _editor.setSweepLinePropertyChange(true);

            // Becomes null when the sweep line has no profiles.
            _data.SelectedSweepProfile = _data.SweepLine.Profiles.FirstOrDefault();



            _data.Balance.ShowDepthOffset = true;
            _data.Balance.ShowVerticalShift = false;

            _editor.ActiveDesignSurface = null;
        }


        /// <summary>
        /// Null when the DataContext is not a DamOverlay; in that case, reading _editor throws.
        /// </summary>
        ControlOverlays.Models.DamOverlay _data => DataContext as ControlOverlays.Models.DamOverlay;

        DamOverlayEditor _editor => _data.Editor as DamOverlayEditor;

        private async void buttonApplyDesign_Click(object sender, RoutedEventArgs e)
        {
            await _editor.ApplyDamDesignAsync(true);
        }

        void onClickOk(object sender, RoutedEventArgs args)
        {
            DialogResultOk = true;

            // persistChange is async void, so this handler returns before the save finishes; the
            // close that follows it skips the prompt because DialogResultOk is already true.
            persistChange();
        }



        void onClickCancel(object sender, RoutedEventArgs args)
        {
            // Prevents a Cancel click during a close in progress from calling Close again.
            if (!_isClosing) Close();
        }
        public bool IsClosing => _isClosing;

        void windowDamControls_Closed(object sender, EventArgs args)
        {
            if (!DialogResultOk)
            {
                //if the user hit cancel then delete all the old design surfaces created while the tool is open
                _editor.DeleteDesignedSurfacesAndGuides();
            }

            // Runs whether or not the session was confirmed, after any discarded surfaces have
            // been removed.
            _editor.DeleteCutFillSurface();
            _data.AutoUpdateChanges = false;
            waterFillPlot.Model = null;
        }


        /// <summary>
        /// Applies changes made to the Design Underside Surface
        /// permanently to the designated layer and removes the temporary
        /// preview that had been displayed on the map.
        /// </summary>
        async void persistChange()
        {
            await _editor.PersistChangesAsync();

            Close();
        }

        #region stuff that was in the viewmodel


        private void buttonClosePlotEditing_Click(object sender, RoutedEventArgs e)
        {
            _data.SelectedDamByNumbers.EditSweepProfileNodesDirectly = false;
        }

        private void buttonResetProfile_Click(object sender, RoutedEventArgs e)
        {
            _data.SelectedDamByNumbers.ManuallyUpdatedProfile = false;
        }

        private void buttonEditCrossSection_Click(object sender, RoutedEventArgs e)
        {
            _data.SelectedDamByNumbers.ManuallyUpdatedProfile = true;
            _data.SelectedDamByNumbers.EditSweepProfileNodesDirectly = true;
        }

        // COMMAND TO ADD A PROFILE LINE - TECHNICALLY A PROFILE LINE IS A SWEEP LINE
        private void addProfileClick(object sender, RoutedEventArgs e)
        {
            _data.SelectedSweepProfile = _data.AddSweepProfile();
        }

        private void profileTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_data != null)
            {
                // Choosing the add tab, or having only that tab left, creates a new profile and
                // selects it.
                if (ProfileTabControl.SelectedItem == addProfileTab || ProfileTabControl.Items.Count == 1)
                {
                    addProfileClick(null, null);
                }
            }
        }

        private void deleteProfileButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button)
            {
                var profile = (sender as Button).DataContext as SweepProfile;
                if (profile != null)
                {
                    e.Handled = true;

                    var index = ProfileTabControl.Items.IndexOf(profile);
                    // A count of 2 means one profile plus the add tab, so the last remaining
                    // profile is never deleted.
                    if (ProfileTabControl.SelectedItem == addProfileTab || // return if the user hasn't added a plot on the Add Profile "plot"
                        ProfileTabControl.Items.Count == 2) // cant be less than one because of Add Profile tab  
                    {
                        return;
                    }


                    if (index == ProfileTabControl.SelectedIndex)
                    {
                        // Moves the selection away before removing the profile; for example,
                        // deleting selected index 0 selects 1, and deleting index 3 selects 2.
                        ProfileTabControl.SelectedIndex = index == 0 ? 1 : index - 1;
                    }


                    try
                    {
                        _data.SweepLine.Profiles.Remove(profile);
                    }
                    catch (IndexOutOfRangeException exception)
                    {
                        Telemetry.TrackException(exception);

                    }
                }
            }
        }

        private void doubleUpDown_Spinned(object sender, SpinEventArgs e)
        {
            // Any spin of a numeric field marks the selected profile for a zoom update, as key
            // presses in text boxes do below.
            _data.SelectedSweepProfile.IsZoomUpdate = true;
        }

        private void textBox_KeyDown(object sender, KeyEventArgs e)
        {
            _data.SelectedSweepProfile.IsZoomUpdate = true;
        }

        void comboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only when a visible combo box has items but has lost its selection does this fall
            // back to the first non-temporary real surface.
            if (sender is ComboBox cb && IsVisible && cb.SelectedValue == null
                && cb.Items.Count > 0)
            {
                if (_data.ElevationLayers.Where(l => !l.IsTemporaryLayer && l.IsRealSurface).Count() > 0)
                {
                    // The cast yields null if that layer is not an ElevationLayerVariables.
                    _data.SelectedSurface = _data.ElevationLayers.Where(l => !l.IsTemporaryLayer && l.IsRealSurface).First() as ElevationLayerVariables;
                    cb.Refresh();
                }
            }
        }


        void copyStatsToClipboard(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(_data.AnalysisInfo);
            Beeper.Beep(470, 200);
        }

        private void buttonEditBalance_Click(object sender, RoutedEventArgs e)
        {
            // Edits are made on a clone and copied back only when the dialog returns true, so
            // cancelling leaves Balance untouched.
            var model = _data.Balance.Clone();
            var w = new CommonWindows.WindowDirtBalancingOptions() { Owner = this, DataContext = model };
            w.ShowDialog();
            if (w.DialogResult == true)
            {
                model.CopyTo(_data.Balance);
            }

            var tb = sender as System.Windows.Controls.Primitives.ToggleButton;
            if (tb != null)
            {
                // The toggle shows whether any balance option is set, whatever the dialog's
                // outcome.
                tb.IsChecked = _data.Balance.AnythingSelected;
            }
        }

        private void waterFillPlotCapture_Click(object sender, RoutedEventArgs e)
        {
            OxyPlotHelpers.TryCopyPlotImageWithMessageBox(waterFillPlot);
        }


        private void waterFillPlotCapturePullDown_Click(object sender, RoutedEventArgs e)
        {
            // Opens the element's own context menu, which holds the SVG copy and save entries.
            if (sender is FrameworkElement fe)
            {
                fe.ContextMenu.IsOpen = true;
            }
        }

        private void waterFillPlotCaptureSvg_Click(object sender, RoutedEventArgs e)
        {
            OxyPlotHelpers.TryCopyPlotSvgWithMessageBox(waterFillPlot);
        }

        private void waterFillPlotSaveSvg_Click(object sender, RoutedEventArgs e)
        {
            OxyPlotHelpers.TrySavePlotSvgWithDialogs(waterFillPlot);
        }

        #endregion



    }
}
