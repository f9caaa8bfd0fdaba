using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;

namespace ControlTransformSurface
{
    //! Representation of window to enter a new surface based on transformation of existing one.
    /*! This window allows the user to select a section of an existing surface, and specify the 
        * transformations.  The section of the surface is projected onto a new surface, and you 
        * can vary the elevations by transformations.
        */                 
    public partial class WindowTransformSurface : WindowBase
    {
        //
        //            ===============
        //            I N T E R F A C E
        //            ===============
        //
        DirtBalancingOptions _balancing = new DirtBalancingOptions();
        public WindowTransformSurface()
        {
            InitializeComponent();
            Loaded += onLoaded;
            Closed += onClosed;
        }

        /// <summary>
        /// Runs once: the handler unhooks itself, so a later Loaded event does not reload the
        /// cached ratio over the value the user has edited.
        /// </summary>
        private void onLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= onLoaded;
            CacheUtil.PopulateFromCache(_balancing);
            // Needs DataContext to be a SurfaceTransform by now; the cached ratio is pushed into
            // the bound data so the Compaction Ratio box shows it.
            _data.CompactionRatio = _balancing.CompactionRatio;
        }


        //
        //            =========
        //            H E L P E R S
        //            =========
        //
        private void onSelectModeChecked(object sender, RoutedEventArgs args)
        {
            if (sender == buttonSelectBoundary)
                _data.SelectionMode = SelectionMode.Boundary;
            else if (sender == buttonSelectRegion)
                _data.SelectionMode = SelectionMode.Region;
            else if (sender == buttonSelectRegionPart)
                _data.SelectionMode = SelectionMode.RegionPart;
        }




        //! Called when user clicks Ok.
        private void onClickOk(object sender, RoutedEventArgs args)
        {
            // Set before Close so onClosed applies the transformation instead of resetting it;
            // closing any other way leaves it false and discards the changes.
            _dialogResultOk = true;
            // The ratio is copied back and cached only on Ok, so a cancelled dialog never changes
            // the value offered next time.
            _balancing.CompactionRatio = _data.CompactionRatio;
            CacheUtil.SaveCachableValues(_balancing);
            Close();
        }

        private void onClickCancel(object sender, RoutedEventArgs args)
        {
            Close();
        }

        private bool _dialogResultOk;
        /// <summary>
        /// Every way of closing ends here: Ok applies, anything else resets, and the cut/fill
        /// surface is always deleted.
        /// </summary>
        private void onClosed(object sender, EventArgs args)
        {
            if (!_dialogResultOk) _editor.ResetTransformation(true);
            else _editor.ApplyTransformation();
            _editor.DeleteCutFillSurface();
        }

        private void onApplyTransform(object sender, RoutedEventArgs args)
        {
            _editor.ApplyTransform();
        }

        private void onResetTransform(object sender, RoutedEventArgs args)
        {
            // Passes false, unlike the reset on close, which passes true.
            _editor.ResetTransformation(false);
        }


        /// <summary>
        /// Null when DataContext is not a SurfaceTransform, and every handler that reads _data or
        /// _editor then throws.
        /// </summary>
        private SurfaceTransform _data
        {
            get { return DataContext as SurfaceTransform; }
        }
        private TransformSurfaceEditor _editor
        {
            get { return _data.Editor as TransformSurfaceEditor; }
        }
    }
}
