/*
 * Hosts the gilgai-busting tool, whose DataContext must be a BustGilgaisData whose Editor does the
 * surface calculation. Apply previews a result through the editor, and Close adds that result to
 * the map as a new design elevation layer. Cancel and the run-cancel button stop background work
 * through BusyStatus. The cached compaction ratio is loaded into CutFillRatio when the window
 * loads and written back only when a result is kept. Closing logs usage telemetry with the chosen
 * parameters.
 */
using ControlLayerManagement.Models;
using ControlOverlays.SurfaceDesign;
using MapLib;
using System;
using System.Windows;
using CommonWindows.HelperCode;
using CommonLib;
using CommonLib.HelperCode;
using System.ComponentModel;

namespace ControlBustGilgais
{
  public partial class WindowBustGilgaisControls : WindowBase
  {
    public const string TOOL_NAME = "Gilgais";
    bool _cancel;
    public WindowBustGilgaisControls bustGilgaisWindow;

    public WindowBustGilgaisControls()
    {
      InitializeComponent();
      Loaded += onLoaded;
      Closing += onClosing;
      Closed += onClosed;
    }

    /// <summary>
    /// This object is used only to carry the compaction ratio to and from the value cache.
    /// </summary>
    readonly DirtBalancingOptions _balancing = new DirtBalancingOptions();
    /// <summary>
    /// Every handler dereferences this, so a DataContext of another type makes them fail.
    /// </summary>
    BustGilgaisData _data => DataContext as BustGilgaisData;
    BustGilgaisEditor _editor => _data.Editor as BustGilgaisEditor;
    /// <summary>
    /// Telemetry on closing reports the time the window was open, measured from construction.
    /// </summary>
    readonly DateTime _opened = DateTime.UtcNow;

    void onClickApply(object sender, RoutedEventArgs args)
    {
      Telemetry.Obsolete_TrackFeature(TOOL_NAME, "Preview", "Design","Window");
      _editor.Calculate();
    }

    void onClickClose(object sender, RoutedEventArgs args)
    {
      // The Closing and Closed handlers run inside Close, before the lines below, so the result is
      // read only after the editor has been cleared.
      Close();
      RasterStore resultRasterStore = _data.ResultRasterStore;
      // Without a result, for example when Apply was never run, nothing is cached and no layer is
      // added.
      if (resultRasterStore == null) return;
      _balancing.CompactionRatio = _data.CutFillRatio;
      CacheUtil.SaveCachableValues(_balancing);
      _data.BusyStatus.Cancel();
      ElevationLayerVariables elevation = _data.SurfaceLayer;
      // The new layer reuses the source surface's UTM zone and hemisphere but takes cell size,
      // origin and null value from the result raster. Stripping an existing suffix before
      // appending it turns "Ground (busted)" into "Ground (busted)" rather than "Ground (busted)
      // (busted)".
      ElevationLayerVariables variables = new ElevationLayerVariables
      {
        DataUnits = "METERS",
        GridLayer = new SerializableGridLayer
        {
          Grid = resultRasterStore.GetGrid(),
          UtmNS = elevation.GridLayer.UtmNS,
          UtmZone = elevation.GridLayer.UtmZone,
          PixelSize = resultRasterStore.CellWidth,
          Origin = new System.Windows.Point(resultRasterStore.Envelope.X, resultRasterStore.Envelope.Y),
          NullValue = resultRasterStore.NullValue
        },
        DisplayName = elevation.DisplayName.Replace(" (busted)", "") + " (busted)",
        SurfaceType = SurfaceType.Elevation
      };
      ControlLayerManagement.Commands.LayerAddDesignElevation.Execute(Tuple.Create(variables, default(ElevationLayerVariables), 0, true, default(SerializableGridLayer)), _editor.MapControl);
    }

    void onClickCancel(object sender, RoutedEventArgs args)
    {
      _data.BusyStatus.Cancel();
      // This flag makes the closing telemetry record "Cancel" instead of "Close".
      _cancel = true;
      Close();
    }

    void onLoaded(object sender, RoutedEventArgs e)
    {
      // Unsubscribing makes the editor setup and cache load run only once, even if Loaded fires
      // again.
      Loaded -= onLoaded;
      _editor.OnLoaded();
      CacheUtil.PopulateFromCache(_balancing);
      // This pulls the cached ratio into the bound data so the user starts from the last kept
      // value.
      _data.CutFillRatio = _balancing.CompactionRatio;
      Telemetry.Obsolete_TrackFeature(TOOL_NAME, "Open", "Window","Window");
    }

    void onClosing(object sender, CancelEventArgs args)
    {
      _editor.OnClosing();
      // The values are logged with three or four decimals, for example a ratio of 1.25 is logged
      // as "1.250".
      Telemetry.Obsolete_TrackFeature(TOOL_NAME, _cancel ? "Cancel" : "Close", "Window","Window", DateTime.UtcNow - _opened,
  "CutFillRatio", _data.CutFillRatio.ToString("F3"),
  "DrainSlope", _data.MinDrainSlopePercent.ToString("F3"),
  "MaxSlopeChangePerCent", _data.SlopeRateUpperChangePerCent.ToString("F4"),
  "MaxSlopeChangeMeters", _data.SlopeRateUpperDistanceMeters.ToString("F4")
  );
    }

    void onClosed(object sender, EventArgs args)
    {
      _editor.Clear();
      _data.BusyStatus.Cancel();
    }

    private void buttonCancelRun_Click(object sender, RoutedEventArgs e)
    {
      Telemetry.Obsolete_TrackFeature(TOOL_NAME, "Cancel", "Design", "Window");
      // This stops a running calculation but leaves the window open.
      _data.BusyStatus.Cancel();
    }

    private void buttonSlopeChange_Click(object sender, RoutedEventArgs e)
    {
      // The helper shares the same data object, so its edits change the tool's values directly.
      WindowHelpWithSlopeChange helperWindow = new WindowHelpWithSlopeChange()
      {
        Owner = Window.GetWindow(this),
        DataContext = _data
      };
      // These values are snapshots, restored if the helper is dismissed without confirming.
      double distance = _data.SlopeRateUpperDistanceMeters;
      double deflection = _data.SlopeRateUpperDeflection;
      // Together with the next line, this leaves the distance unchanged but runs its setter twice.
      _data.SlopeRateUpperDistanceMeters = _data.SlopeRateUpperDistanceMeters + 1;
      _data.SlopeRateUpperDistanceMeters = distance;
      // A false or null result from ShowDialog restores both values.
      if (!(helperWindow.ShowDialog() == true))
      {
        _data.SlopeRateUpperDistanceMeters = distance;
        _data.SlopeRateUpperDeflection = deflection;
      }
    }
  }
}
