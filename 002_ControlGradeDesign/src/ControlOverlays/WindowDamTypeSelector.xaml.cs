using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommonLib.HelperCode;
using static ControlLayerManagement.Commands;
using ControlOverlays.Models;
using MapLib.Design_Tools;


namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowDamTypeSelector.xaml
    /// </summary>
    public partial class WindowDamTypeSelector
        : CommonWindows.HelperCode.WindowBase
    {

        private WindowDamControls _damControls; // window that has access to a DataContext of type DamOverlay, specifically with a SelectedDesign of type DamOverlay



        /// <summary>
        /// Represents the UI through which the user will be selecting surfaces etc
        /// </summary>
        public WindowDamTypeSelector()
        {
            InitializeComponent();
            DataContextChanged += windowDamTypeSelector_DataContextChanged;
            Closed += windowDamTypeSelector_Closed;

            KeyUp += keyUp;

        }


        /// <summary>
        /// the close this window when escape key is pressed
        /// </summary>
        void keyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }


        private void windowDamTypeSelector_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // An already applied overlay skips the type choice and keeps its existing
            // IsBorrowPitDam.
            if (_data.HasBeenApplied)
                showDamControls();
        }

        private void windowDamTypeSelector_Closed(object sender, EventArgs args)
        {
            // Cleanup runs unless the controls window was closed with OK, including when it was
            // never opened.
            if (_damControls == null || !_damControls.DialogResultOk)
            {
                if (_data.ElevationLayers != null)
                {
                    var editor = _data.Editor as DamOverlayEditor;
                    if (editor != null)
                    {
                        LayersDelete.Execute(Tuple.Create(_data.ElevationLayers, _data.ElevationLayers.Where(s => s.IsTemporaryLayer).ToList()), editor.MapControl);
                    }
                }


                if (_data.OverlayLayers != null)
                {
                    // ToList takes a copy, so removing items inside the loop is allowed.
                    foreach (ControlOverlays.Models.DamOverlay item in _data.OverlayLayers.Where(l => l.IsActive && l.IsTemporaryLayer && l is ControlOverlays.Models.DamOverlay).ToList())
                    {
                        // Only overlays with the same vertices in the same order are removed, so
                        // other temporary dams are kept.
                        if (_data.Vertices.SequenceEqual(item.Vertices))
                        {
                            _data.OverlayLayers.Remove(item);
                        }
                    }
                }
            }
        }


        #region button commands

        DamOverlay _data => DataContext as DamOverlay;

        private void buttonCreateFullCutDams_Click(object sender, RoutedEventArgs e)
        {
            // Auto update is off while the type and balance options are set, and is turned back on
            // after the controls are shown.
            _data.AutoUpdateChanges = false;
            _data.IsBorrowPitDam = false;
            _data.Balance.IsCompactionRatioSelected = true;   // always select this
            showDamControls();
            _data.AutoUpdateChanges = true;
        }
        private void buttonCreateBorrowPutDams_Clicked(object sender, RoutedEventArgs e)
        {
            _data.AutoUpdateChanges = false;
            _data.IsBorrowPitDam = true;
            showDamControls();
            _data.AutoUpdateChanges = true;
        }

        #endregion




        void showDamControls()
        {
            if (_damControls == null)
            {
                // Created once; its Closed closes this window, which then runs the cleanup above.
                _damControls = new WindowDamControls()
                {
                    Owner = Owner,
                    WindowStartupLocation = WindowStartupLocation,
                    Top = Top,
                    Left = Left,
                    DataContext = _data
                };
                _damControls.Closed += (s, e) =>
                {
                    Close();
                };
            }

            _data.Balance.ShowDepthOffset = !_data.IsBorrowPitDam;
            _damControls.Show();

            // Hidden rather than closed, because closing would close the controls' owner chain and
            // run the temporary-layer cleanup.
            this.Visibility = Visibility.Hidden; // hide the type selector dialog after its done its job of choosing fullcut vs borrowpit
            ShowInTaskbar = false;
            Height = 0;
            Width = 0;
        }

        /// <summary>
        /// IF this dialog is closed using the native control-box close button, then this will attempt to close our child dialog, which can cancel the overall close depending on questions
        /// </summary>
        public bool TryCloseControl()
        {
            // A null window gives null here, not false, so the method returns true when there is
            // nothing to close or it is already closing.
            if (_damControls?.IsClosing == false)
            {
                _damControls.Close();
                if (!_damControls.IsVisible)
                {
                    _damControls.DataContext = null;
                }
                // The prompt may cancel the close; the window is then still visible and false is
                // returned.
                return !_damControls.IsVisible;
            }

            return true;
        }



    }
}
