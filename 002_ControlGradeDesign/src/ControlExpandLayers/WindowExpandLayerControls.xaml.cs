/*
 * Code-behind for the expand/contract window. It binds an ExpandLayerData and forwards its actions
 * to that layer's ExpandLayerEditor. Apply starts a recalculation. Close takes the stored result
 * raster, builds a new elevation layer from it and issues LayerAddDesignElevation, then saves the
 * cached settings. Cancel only closes the window. The Loaded, Closing and Closed handlers populate
 * the cache, stop the worker and remove the temporary map layer.
 */
using Xceed.Wpf.Toolkit;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using MapLib;
using System;
using System.Windows;
using System.Windows.Controls;
using ControlLayerManagement.Models;
using static ControlLayerManagement.Commands;

namespace ControlExpandLayers;

/// <summary>
/// Interaction logic for WindowExpandLayerControls.xaml
/// </summary>
public partial class WindowExpandLayerControls : WindowBase
{
    #region DEPENDENCY PROPERTIES

    /// <summary>
    /// The property is registered under the name "Layer", which is the name used for binding.
    /// </summary>
    public static readonly DependencyProperty layerDataProperty =
        DependencyProperty.Register("Layer", typeof(ExpandLayerData), typeof(WindowExpandLayerControls));

    #endregion

    #region ACCESSORS

    public ExpandLayerData Layer
    {
        get { return (ExpandLayerData)GetValue(layerDataProperty); }
        set { SetValue(layerDataProperty, value); }
    }

    #endregion

    #region CONSTRUCTOR

    public WindowExpandLayerControls()
    {
        InitializeComponent();

        Loaded += onLoaded;
        Closing += onClosing;
        Closed += onClosed;

    }

    /// <summary>
    /// This is null unless the layer's Editor is an ExpandLayerEditor.
    /// </summary>
    private ExpandLayerEditor _editor => Layer.Editor as ExpandLayerEditor;

    #endregion

    #region EVENT MANAGEMENT

    void onClickApply(object sender, RoutedEventArgs args)
    {
        _editor.Calculate();
    }

    void onClickClose(object sender, RoutedEventArgs args)
    {
        // Closing first raises Closing and Closed, which stop the worker and remove the temporary
        // layer; the stored result raster remains on Layer.
        Close();

        RasterStoreFast raster = Layer.ResultRasterStore;
        // Without a computed result, the window only closes and the settings are not saved.
        if (raster == null)
            return;

        ElevationLayerVariables selectedSurface = Layer.SurfaceLayer;
        // The new layer takes its grid, cell size, origin and null value from the result raster,
        // and its UTM zone and hemisphere from the source surface.
        ElevationLayerVariables newSurfaceLayer = new ElevationLayerVariables()
        {
            DataUnits = "METERS",
            GridLayer = new SerializableGridLayer
            {
                Grid = raster.Grid,
                UtmNS = selectedSurface.GridLayer.UtmNS,
                UtmZone = selectedSurface.GridLayer.UtmZone,
                PixelSize = raster.CellWidth,
                Origin = new Point(raster.Envelope.X, raster.Envelope.Y),
                NullValue = raster.NullValue
            }
        };
        // Existing suffixes are removed so repeated runs do not stack them; for example, "Ground
        // (expanded)" contracted becomes "Ground (contracted)". An ExpandBy of 0 counts as
        // expanded.
        newSurfaceLayer.DisplayName = selectedSurface.DisplayName.Replace(" (expanded)", "").Replace(" (contracted)", "") + (Layer.ExpandBy >= 0 ? " (expanded)" : " (contracted)");
        newSurfaceLayer.SurfaceType = selectedSurface.SurfaceType;

        // The two calls differ only in the second tuple item: null when OutputNewSurface is set,
        // and the source surface otherwise.
        if (Layer.OutputNewSurface)
        {
            var tuple = Tuple.Create(newSurfaceLayer, (ElevationLayerVariables)null, 0, true, (SerializableGridLayer)null);
            LayerAddDesignElevation.Execute(tuple, _editor.MapControl);
        }
        else
        {
            var tuple = Tuple.Create(newSurfaceLayer, selectedSurface, 0, true, (SerializableGridLayer)null);
            LayerAddDesignElevation.Execute(tuple, _editor.MapControl);
        }

        // Settings are saved only on this path, so a cancel or a close with no result leaves the
        // cache unchanged.
        CacheUtil.SaveCachableValues(Layer);
    }

    void onClickCancel(object sender, RoutedEventArgs args)
    {
        Close();
    }

    void onLoaded(object sender, RoutedEventArgs e)
    {
        CacheUtil.PopulateFromCache(Layer);
    }

    void onClosing(object sender, System.ComponentModel.CancelEventArgs args)
    {
        _editor.OnClosing();
    }

    void onClosed(object sender, EventArgs args)
    {
        _editor.Clear();
        Layer.BusyStatus.ShowBusyIndicator = false;
    }

    private void spinnerTrendInputRange_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // When the trend radio button enables the spinner while it has focus and is checked, focus
        // moves to the spinner.
        if (spinnerTrendInputRange.IsEnabled && radioExpansionTrend.IsFocused && radioExpansionTrend.IsChecked == true)
            spinnerTrendInputRange.Focus();
    }

    #endregion
}
