namespace ControlPolylineOffset
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Linq;
    using System.ComponentModel;
    using Mapper;
    using CommonLib.HelperCode;
    using ControlOverlays;
    using ControlOverlays.Models;
    using ControlLayerManagement.Models;
    using Shapes2DHelper;


    /// <summary>
    /// Overlay editor for offset polylines.
    /// </summary>
    public class PolylineOffsetEditor : OverlayEditor
    {
        #region Public Constants *********************************************
        /// <summary>
        /// Name of the temporary drawing map layer.
        /// </summary>
        public const string POLYGON_LAYER_NAME = "Polyline Offset Layer (Temporary)";


        #endregion // Public Constants



        #region Private Fields ************************************************

        /// <summary>
        /// Volatile because it is set from the UI thread and read by the worker's completion
        /// handler; it suppresses the result of an update that finishes after closing.
        /// </summary>
        private volatile bool _isClosing;
        private System.ComponentModel.BackgroundWorker _worker;

        /// <summary>
        /// int.MinValue means no overlay has been created yet by this editor.
        /// </summary>
        private int _overlayId = int.MinValue;
        #endregion // Private Fields

        #region Lifecycle ****************************************************

        /// <summary>
        /// Create a new instance of this class.
        /// </summary>
        /// <param name="mapper">not null</param>
        /// <param name="layer">not null</param>
        public PolylineOffsetEditor(MapControl mapper, PolylineOffsetData layer)
            : base(mapper, layer)
        {
        }

        #endregion // Lifecycle

        #region Public Properties ********************************************

        /// <summary>
        /// Return the resulting polyline overlay.
        /// </summary>
        public ControlOverlays.Models.PolylineOverlay ResultRasterStore => ((PolylineOffsetData)this.Layer).ResultPolylineOverlay;

        #endregion // Public Properties

        #region Private Properties *******************************************

        private PolylineOffsetData _data { get { return this.Layer as PolylineOffsetData; } }

        #endregion // Private Properties

        #region Public Methods ***********************************************

        /// <summary>
        /// Create the offset polylines according to the specified parameters.
        /// </summary>

        public override  void Update()
        {
            // Resets the closing flag so reopening or pressing Apply after a close still produces
            // a result.
            _isClosing = false;
            this.Clear();
            PolylineOffsetData pData = (this.Layer as PolylineOffsetData);

            // New polyline
            this._data.ResultPolylineOverlay = null;
            // Written by DoWork on a background thread and read in RunWorkerCompleted; it stays
            // null if DoWork throws, so an exception gives no overlay and no error message.
            List<List<Point>> result = null;
            BackgroundWorker worker = new System.ComponentModel.BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

            //  Show busy indicator
            this._data.BusyStatus.ShowBusyIndicator = true;
            this._data.BusyStatus.BusyIndicatorProgressValue = 0;
            this._data.BusyStatus.BusyIndicatorText = "Creating polyline...";
            // Create new overlay data according to specified parameters.
            worker.DoWork += (object sender, DoWorkEventArgs e) =>
            {
                // Elevations are fetched but not used; the offsets are purely 2D.
                List<List<Point>> polylines = this._data.SourcePolyline.GetPolylines(out List<List<double?>> elevations);
                result = calculateOffsetPolylines(polylines, this._data.OffsetDistance, this._data.OffsetDirection, this._data.OffsetCount);
            };

            // Process the result.
            worker.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs e) =>
            {
                // A run that has been replaced by a newer one leaves the overlay to that run.
                if (!ReferenceEquals(this._worker, worker)) return;
                this._data.BusyStatus.ShowBusyIndicator = false;
                this._worker = null;
                // Closing already cleared the busy indicator; the result is dropped so no
                // temporary layer appears after OK or Cancel.
                if (this._isClosing) return;
                if (result == null) return;

                // If an existing overlay is set, remove it before creating a new overlay.
                if (this._overlayId > int.MinValue)
                {
                    var existingOverlayLayer = pData.ProjVars.OverlayLayers.Where(l => l.Id == this._overlayId && l is ControlOverlays.Models.PolylineOverlay).FirstOrDefault();
                    if (existingOverlayLayer != null)
                    {
                        ControlOverlays.Models.PolylineOverlay overlay = existingOverlayLayer as ControlOverlays.Models.PolylineOverlay;
                        pData.ProjVars.OverlayLayers.Remove(overlay);
                    }
                }

                ControlOverlays.Models.PolylineOverlay layerOverlay = new ControlOverlays.Models.PolylineOverlay()
                {
                    IsTemporaryLayer = true,
                    IsActive = true,
                    ShowAngles = false,
                    ShowDistances = false,
                    ShowSlopes = false
                };
                // The id is recorded so the next update can find this overlay and remove it.
                this._overlayId = layerOverlay.Id;

                if (layerOverlay != null)
                {
                    foreach (List<Point> line in result)
                    {
                        // PolylineIndices holds the start offset of each polyline in the flat
                        // Vertices list; for example, lines of 3 and 4 points give the indices 0
                        // and 3.
                        layerOverlay.PolylineIndices.Add(layerOverlay.Vertices.Count);
                        layerOverlay.Vertices.AddRange(line);
                    }

                    // Add the new layer on top.
                    pData.ProjVars.OverlayLayers.Insert(0, layerOverlay);
                }
            };

            // Only the latest worker is tracked; an earlier worker still running is not cancelled
            // here, and its result is dropped.
            this._worker = worker;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Clear all overlays from the map.
        /// </summary>
        public override void Clear()
        {
            this.MapControl.DeleteDrawingLayer(POLYGON_LAYER_NAME);
        }

        /// <summary>
        /// Handle changes to the UI.
        /// </summary>
        /// <param name="sender">not used</param>
        /// <param name="args">not used</param>
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            // Process changes
            switch (args.PropertyName)
            {
                // Any parameter change triggers a full recompute, which replaces the overlay from
                // the previous run.
                case nameof(this._data.OffsetDistance):
                case nameof(this._data.OffsetDirection):
                case nameof(this._data.OffsetCount):
                    this.Update();
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Create the control window allowing access to user specifed parameters.
        /// </summary>
        /// <returns>null if no parameters need to be specified; otherwise a window instance.</returns>
        public override Window CreateControlWindow()
        {
            return new WindowPolylineOffset() { DataContext = this.Layer, Owner = this.ParentWindow };
        }

        public void OnClosing()
        {
            this._isClosing = true;
            if (this._worker != null)
            {
                // CancelAsync only sets a request; DoWork never checks it, so the calculation runs
                // to completion and _isClosing discards its result.
                this._worker.CancelAsync();
            }

            this.Layer.BusyStatus.ShowBusyIndicator = false;
        }
        #endregion // Public Methods
        #region Private Methods ***********************************************

    

        // Calculation part.
        private List<List<Point>> calculateOffsetPolylines(List<List<Point>> polylines, double distance, Handedness dir, uint offsetCount = 1)
        {
            var result = new List<List<Point>>(polylines.Count);
            foreach (List<Point> polyline in polylines)
            {
                // Each source polyline may yield several offsets (one per offsetCount) or none;
                // null or empty results are skipped.
                var pl = Shapes2DHelper.PolylineHelpers.GetOffsettPolylines(polyline, distance, dir, offsetCount, 0.005);
                if (pl != null && pl.Any())
                {
                    foreach (var l in pl)
                    {
                        if (l != null && l.Any())
                        {
                            // Simplification removes points that are closer than 0.01 to the
                            // simplified line.
                            var simpLine = LineSimplifier.DouglasPeuckerReduction(l, 0.01);
                            result.Add(simpLine);
                        }
                    }

                }
            }
            return result;
        }
        #endregion // Private Methods
    }
}
