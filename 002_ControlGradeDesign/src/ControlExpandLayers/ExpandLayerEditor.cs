/*
 * Runs the expand/contract operation on a worker thread and shows its result on the map as a
 * temporary raster layer. Update starts expandContract with Task.Run. That method rounds the
 * distance to whole cells, calls SurfaceLib.ExpandContract and stores the raster in
 * ExpandLayerData. It then renders a bitmap and adds it to the map on the UI thread. The shared
 * _isClosing flag, set by OnClosing from the window, stops a finishing worker from touching the
 * map or re-enabling Apply after the window has begun closing.
 */
using ControlLayerManagement.Models;
using ControlOverlays;
using System;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows;
using CommonLib;
using CommonLib.HelperCode;
using Mapper;
using static ControlLayerManagement.Commands;
using MapLib;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading;

namespace ControlExpandLayers;

public class ExpandLayerEditor : OverlayEditor
{
    #region VARIABLES

    public const string EXPANDED_LAYER_NAME = "Expanded Surface Layer (Temporary)";

    /// <summary>
    /// Declared volatile because the UI thread writes it in OnClosing and the worker thread reads
    /// it in the finally block.
    /// </summary>
    private volatile bool _isClosing = false;

    #endregion

    #region CONSTRUCTOR

    public ExpandLayerEditor(MapControl mapper, ExpandLayerData layer) : base(mapper, layer)
    {

    }

    #endregion

    #region ACCESSORS

    private ExpandLayerData _data => Layer as ExpandLayerData;

    #endregion

    #region METHODS

    /// <summary>
    /// Reopening work resets the closing flag. A missing source surface ends the call without work.
    /// expandContract catches its own exceptions, so nothing escapes this async void method.
    /// </summary>
    public override async void Update()
    {
        _isClosing = false;

        if (_data.SurfaceLayer == null)
            return;

        await Task.Run(() => expandContract());
    }

    private void expandContract()
    {
        // Any run already in progress is cancelled before the new run starts.
        _data.BusyStatus.Cancel();

        _data.CanApply = false;

        // The grid is copied to a raster store that ExpandOrContractRaster changes in place; that
        // same store later becomes the result.
        RasterStoreFast rasterStore = _data.SurfaceLayer.GridLayer.ToRasterStore();
        BitmapSource resultBitmap = null;

        // The distance is rounded up to whole cells. With ExpandBy 5 and a cell width of 2,
        // Ceiling(2.5) is 3, giving 6. With -5, Ceiling(-2.5) is -2, giving -4, so contraction
        // rounds toward zero.
        double expandBy = Math.Ceiling(_data.ExpandBy / rasterStore.CellWidth) * rasterStore.CellWidth;
        string message = expandBy > 0 ? "Expanding" : "Contracting";

        using var busyDisposable = _data.BusyStatus.Start(message);
        using var trackFunc = Telemetry.TrackFunction("Expand/Contract Surface", message, _data.BusyStatus, ("expandBy", expandBy), ("raster envelope", rasterStore.Envelope), ("raster pixels (h x w)", $"{rasterStore.ColumnCount}x{rasterStore.RowCount}"));
        var token = _data.BusyStatus.CancellationToken;

        try
        {
            // Natural takes priority over Trend, and Flat is used when neither flag is set.
            SurfaceLib.ExpandContract.ExpandMethod method = _data.UseNaturalMethod ? SurfaceLib.ExpandContract.ExpandMethod.Natural :
                _data.UseTrendMethod ? SurfaceLib.ExpandContract.ExpandMethod.Trend : SurfaceLib.ExpandContract.ExpandMethod.Flat;
            SurfaceLib.ExpandContract.ExpandOrContractRaster(rasterStore, expandBy, method, _data.KernelSize, _data.BusyStatus.ProgressChangedEventHandler, token);
            // This check keeps a cancellation that arrives after the call returns from publishing
            // a result.
            token.ThrowIfCancellationRequested();

            _data.ResultRasterStore = rasterStore;

            // Any limit still at its marker value is replaced by the raster's own minimum or
            // maximum.
            double min = _data.AltitudeMin;
            if (min == double.MaxValue)
                min = rasterStore.ZStatistics.Minimum;
            double max = _data.AltitudeMax;
            if (max == double.MinValue)
                max = rasterStore.ZStatistics.Maximum;

            resultBitmap = RasterBitmapHelpers.CreateBitmapUsingContinuousColors(rasterStore, new DataStatistics()
            {
                Minimum = min,
                Maximum = max
            });
        }
        catch (OperationCanceledException)
        {
            // A cancellation is not treated as an error. The flag is cleared and resultBitmap
            // stays null, so nothing is drawn.
            _data.BusyStatus.IsCancelled = false;
        }
        catch (Exception e)
        {
            // Other failures are recorded in telemetry and not rethrown. The finally block still
            // re-enables Apply.
            trackFunc.TrackException(e);
        }
        finally
        {
            // The bitmap is drawn only after a successful run, while the window is open and a map
            // exists. Drawing is marshalled to the UI thread because this code runs on a pool
            // thread.
            if (!_isClosing && resultBitmap != null && MapControl != null)
            {
                DispatcherHelper.RunOnUI(() =>
                {
                    MapControl.AddRasterData(EXPANDED_LAYER_NAME, rasterStore.Envelope, resultBitmap);
                    // Opacity is stored as a percentage and passed on as a fraction; for example,
                    // 100 becomes 1.0.
                    MapControl.SetLayerOpacity(EXPANDED_LAYER_NAME, _data.TemporaryOpacity / 100);
                });
            }
            // When closing, CanApply stays false.
            if (!_isClosing)
                _data.CanApply = true;
        }
    }
    public override void Clear()
    {
        MapControl?.DeleteRasterLayer(EXPANDED_LAYER_NAME);
    }

    protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
        base.OnLayerPropertyChanged(sender, args);

        switch (args.PropertyName)
        {
            // A new source surface makes the old result stale, so both the stored raster and its
            // preview are dropped.
            case nameof(_data.SurfaceLayer):
                _data.ResultRasterStore = null;
                MapControl?.DeleteRasterLayer(EXPANDED_LAYER_NAME);
                break;
            case nameof(_data.TemporaryOpacity):
                MapControl?.SetLayerOpacity(EXPANDED_LAYER_NAME, _data.TemporaryOpacity / 100);
                break;
        }
    }
    
    public override Window CreateControlWindow()
    {
        WindowExpandLayerControls window = new WindowExpandLayerControls();
        window.Layer = _data;
        window.Owner = ParentWindow;

        return window;
    }
    
    /// <summary>
    /// The window's Closing handler calls this. The flag is set before cancelling, so the worker's
    /// finally block skips the map and CanApply.
    /// </summary>
    public void OnClosing()
    {
        _isClosing = true;
        _data.BusyStatus.Cancel();
        _data.BusyStatus.ShowBusyIndicator = false;
    }

    public void Calculate()
    {
        if (!_isClosing)
        {
            // The previous result is cleared first, so if the new run fails or is cancelled,
            // closing the window does not add an outdated surface.
            _data.ResultRasterStore = null;
            MapControl?.DeleteRasterLayer(EXPANDED_LAYER_NAME);
            Update();
        }
    }

    #endregion
}
