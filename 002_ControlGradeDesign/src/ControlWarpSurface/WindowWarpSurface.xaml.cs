/*
 * Code-behind for a dialog whose DataContext is a SurfaceWarp. It loads the cached compaction
 * ratio on first load, maps the three selection toggle buttons to SelectionMode values, and
 * forwards apply and reset clicks to the WarpSurfaceEditor. On close, OK applies the warp and
 * saves the ratio, any other close resets the warp, and the cut/fill surface is deleted either
 * way.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;

namespace ControlWarpSurface
{
    /// <summary>
    /// Interaction logic for WindowWarpSurface.xaml
    /// </summary>
    public partial class WindowWarpSurface
    {
        private DirtBalancingOptions _balancing = new DirtBalancingOptions();
        /// <summary>
        /// Only OK sets this, so closing through Cancel or the window frame leaves it false and
        /// triggers the reset.
        /// </summary>
        private bool _dialogResultOk = false;

        /// <summary>
        /// Ctor.
        /// </summary>
        public WindowWarpSurface()
        {
            InitializeComponent();
            Loaded += onLoaded;
            Closed += onClosed;
        }
        private SurfaceWarp _data
        {
            get
            {
                return DataContext as SurfaceWarp;
            }
        }

        private WarpSurfaceEditor _editor
        {
            get
            {
                return _data.Editor as WarpSurfaceEditor;
            }
        }

        private void onLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing makes the cache load run only on the first Loaded event.
            Loaded -= onLoaded;
            CacheUtil.PopulateFromCache(_balancing);
            _data.CompactionRatio = _balancing.CompactionRatio;
        }


        private void onSelectModeChecked(object sender, RoutedEventArgs args)
        {
            if (sender == buttonSelectBoundary)
            {
                _data.SelectionMode = SelectionMode.Boundary;
            }
            else if (sender == buttonSelectRegion)
            {
                _data.SelectionMode = SelectionMode.Region;
            }
            else if (sender == buttonSelectRegionPart)
            {
                _data.SelectionMode = SelectionMode.RegionPart;
            }
        }

        private void onClickOk(object sender, RoutedEventArgs args)
        {
            _dialogResultOk = true;
            // The edited ratio is copied back before saving so the next dialog starts from it.
            _balancing.CompactionRatio = _data.CompactionRatio;
            CacheUtil.SaveCachableValues(_balancing);
            Close();
        }

        private void onClickCancel(object sender, RoutedEventArgs args)
        {
            Close();
        }

        private void onClosed(object sender, EventArgs args)
        {
            // If canceled, reset surface to original state:
            if (!_dialogResultOk)
            {
                _editor.ResetWarpation(true);
            }
            else
            {
                _editor.ApplyWarpation();
            }
            // Runs after both branches, so the cut/fill surface never outlives the dialog.
            _editor.DeleteCutFillSurface();
        }

        private void onApplyWarp(object sender, RoutedEventArgs args)
        {
            _editor.ApplyWarp();
        }

        

        private void onResetWarp(object sender, RoutedEventArgs args)
        {
            _editor.ResetWarpation(false);
        }
    }
}
