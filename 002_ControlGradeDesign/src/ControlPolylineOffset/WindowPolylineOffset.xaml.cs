namespace ControlPolylineOffset
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using CommonLib.HelperCode;
    using CommonWindows.HelperCode;

    /// <summary>
    /// Interaction logic for WindowPolylineOffsetData.xaml
    /// </summary>
    public partial class WindowPolylineOffset : WindowBase
    {

        #region Lifecycle ****************************************************

        /// <summary>
        /// Create a new instance of this class.
        /// </summary>
        public WindowPolylineOffset()
        {
            this.InitializeComponent();

            this.Loaded += this.onLoaded;
            this.Closing += this.onClosing;
            this.Closed += this.onClosed;
        }

        #endregion // Lifecycle

        #region Private Properties *******************************************

        private PolylineOffsetData _data { get { return this.DataContext as PolylineOffsetData; } }

        private PolylineOffsetEditor _editor { get { return this._data.Editor as PolylineOffsetEditor; } }

        #endregion // Private Properties


        #region EventHAndlers ************************************************

        private void onClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            this._editor.OnClosing();
        }

        /// <summary>
        /// Handle the loaded event.
        /// </summary>
        /// <param name="sender">not used</param>
        /// <param name="args">not used</param>
        private void onLoaded(object sender, EventArgs args)
        {
            // Cached values are restored before the first Update, so the initial preview uses the
            // remembered parameters.
            CacheUtil.PopulateFromCache<PolylineOffsetData>(this._data);

            // Makes the grid its own focus scope.
            System.Windows.Input.FocusManager.SetIsFocusScope(this.gridMainContent, true); // Make contents modal

            this._editor.Update();
        }


        /// <summary>
        /// Handle the apply button.
        /// </summary>
        /// <param name="sender">not used</param>
        /// <param name="args">not used</param>
        private void onApply(object sender, RoutedEventArgs args)
        {
            this._editor.Update();
        }


        /// <summary>
        /// Handle the ok button.
        /// </summary>
        /// <param name="sender">not used</param>
        /// <param name="args">not used</param>
        private void onOk(object sender, RoutedEventArgs args)
        {
            this._editor.OnClosing();
            // No snapshot is needed here, because the list is only modified in place and no items
            // are removed.
            foreach (var layerVar in this._data.ProjVars.OverlayLayers)
            {
                if (layerVar.IsTemporaryLayer)
                {
                    layerVar.IsTemporaryLayer = false;
                }
            }
            // Values are cached only on OK, so settings from a cancelled session are not
            // remembered.
            CacheUtil.SaveCachableValues<PolylineOffsetData>(this._data);
            this.Close();
        }


        /// <summary>
        /// Handle the cancel button.
        /// </summary>
        /// <param name="sender">not used</param>
        /// <param name="args">not used</param>
        private void onCancel(object sender, RoutedEventArgs args)
        {
            // Remove the temporary overlays.
            foreach (var layerVar in this._data.ProjVars.OverlayLayers.Where(l => l.IsTemporaryLayer).ToList())
            {
                // Always true because of the Where filter; the remove runs before OnClosing, so a
                // worker finishing in between could add a temporary layer that is left behind.
                if (layerVar.IsTemporaryLayer)
                {
                    this._data.ProjVars.OverlayLayers.Remove(layerVar);
                }
            }

            this._editor.OnClosing();
            this.Close();
        }


        private void onClosed(object sender, EventArgs args)
        {
            this._editor.Clear();
        }
        #endregion // Event Handlers
    }
}
