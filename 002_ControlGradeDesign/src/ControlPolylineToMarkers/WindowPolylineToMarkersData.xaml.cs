namespace ControlPolylineToMarkers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using CommonWindows.HelperCode;

    /// <summary>
    /// Interaction logic for WindowPolylineToMarkersData.xaml
    /// </summary>
    public partial class WindowPolylineToMarkers : WindowBase
    {

        #region Lifecycle ****************************************************

        /// <summary>
        /// Create a new instance of this class.
        /// </summary>
        public WindowPolylineToMarkers()
        {
            // InitializeComponent must run before the handlers are attached, because the XAML
            // wires the button Click handlers that rely on DataContext being a
            // PolylineToMarkersData.
            this.InitializeComponent();

            this.Loaded += this.onLoaded;
            this.Closing += this.onClosing;
            this.Closed += this.onClosed;
        }

        #endregion // Lifecycle

        #region Private Properties *******************************************

        /// <summary>
        /// Returns null until DataContext is set to a PolylineToMarkersData; every handler below
        /// relies on it, so the window must not be shown before that.
        /// </summary>
        private PolylineToMarkersData _data { get { return this.DataContext as PolylineToMarkersData; } }

        private PolylineToMarkersEditor _editor { get { return this._data.Editor as PolylineToMarkersEditor; } }

        #endregion // Private Properties


        #region EventHAndlers ************************************************

        /// <summary>
        /// Runs on every close path, including the title-bar close, so the editor is told to stop
        /// even when neither OK nor Cancel was pressed.
        /// </summary>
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
           
            // Do first update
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
            // Stops the editor before the temporary flag is cleared, so a running update cannot
            // add a new temporary layer after the layers have been made permanent.
            this._editor.OnClosing();
            // Mark the temporary layer.
            foreach (var layerVar in this._data.ProjVars.OverlayLayers)
            {
                if (layerVar.IsTemporaryLayer)
                {
                    // Clearing the flag is what keeps the layer: Cancel removes only layers still
                    // marked temporary.
                    layerVar.IsTemporaryLayer = false;
                }
            }

            this.Close();
        }


        /// <summary>
        /// Handle the cancel button.
        /// </summary>
        /// <param name="sender">not used</param>
        /// <param name="args">not used</param>
        private void onCancel(object sender, RoutedEventArgs args)
        {
            // Remove the temporary layer.
            foreach (var layerVar in this._data.ProjVars.OverlayLayers.Where(l => l.IsTemporaryLayer).ToList())
            {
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
            // Clear runs after the window has closed, whichever button closed it, so the drawing
            // layer is always removed.
            this._editor.Clear();
        }
        #endregion // Event Handlers
    }
}
