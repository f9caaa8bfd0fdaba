/*
 * Code-behind of a dialog that computes a cut/fill difference between design surfaces (list 1) and
 * original surfaces (list 2). Layers dropped onto either list box are parsed from the drag data
 * and added through the model. When the model reports List1, List2 or CompactionRatio changed,
 * calculateDifferencesAsync runs CreateDifferenceLayer on a worker task, optionally clips the
 * value range, and hands the result to the LayerAddDesignElevation command. It then writes
 * statistics text into Data.Statistics. _existingDifferenceLayer tracks the temporary result
 * layer, and the clip buttons set _currentRangeClipMode. OK makes the result non-temporary and
 * caches the compaction ratio. Cancel removes the result and undoes any height offset.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using static ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using GongSolutions.Wpf.DragDrop;
using MapLib;
using Mapper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


namespace ControlDifferenceSurface
{
  public partial class WindowDifferenceSurface : WindowBase
  {
    public static readonly DependencyProperty dataProperty = DependencyProperty.Register("Data",
      typeof(WindowDifferenceSurfaceModel), typeof(WindowDifferenceSurface));

    public static readonly DependencyProperty List1HasItemsSelectedProperty         = DependencyProperty.Register("List1HasItemsSelected",         typeof(bool), typeof(WindowDifferenceSurface), new PropertyMetadata(false));
    public static readonly DependencyProperty List2HasItemsSelectedProperty         = DependencyProperty.Register("List2HasItemsSelected",         typeof(bool), typeof(WindowDifferenceSurface), new PropertyMetadata(false));
    /// <summary>
    /// Switching this off resets AlterDesignSurfaceDistance to 0, and that change's callback shifts
    /// the design grids back.
    /// </summary>
    public static readonly DependencyProperty AlterDesignSurfaceHeightProperty      = DependencyProperty.Register("AlterDesignSurfaceHeight",      typeof(bool), typeof(WindowDifferenceSurface), new FrameworkPropertyMetadata(false, OnAlterDesignSurfaceHeightPropertyChanged));
    public static readonly DependencyProperty KeepAlteredDesignSurfaceProperty      = DependencyProperty.Register("KeepAlteredDesignSurface",      typeof(bool), typeof(WindowDifferenceSurface), new FrameworkPropertyMetadata(true, OnKeepAlteredDesignSurfacePropertyChanged));
    /// <summary>
    /// The callback applies only the change from the old value, so the list-1 grids always carry
    /// the current distance as a cumulative offset.
    /// </summary>
    public static readonly DependencyProperty AlterDesignSurfaceDistanceProperty    = DependencyProperty.Register("AlterDesignSurfaceDistance",     typeof(double), typeof(WindowDifferenceSurface), new FrameworkPropertyMetadata(0.0, OnAlterDesignSurfaceDistancePropertyChanged));


    private bool _dialogResultOk;
    /// <summary>
    /// Set by the three clip buttons and read once at the start of each calculation.
    /// </summary>
    private RangeClipMode _currentRangeClipMode = RangeClipMode.None;
    /// <summary>
    /// The result layer added to the map. It is passed to LayerAddDesignElevation with each new
    /// result, removed by deleteResultLayer, and reset to null there.
    /// </summary>
    private ElevationLayerVariables _existingDifferenceLayer;
    private readonly DirtBalancingOptions _balancing = new DirtBalancingOptions();


    public WindowDifferenceSurface(): this(null) { }
    public WindowDifferenceSurface(WindowDifferenceSurfaceModel data)
    {
      // The model is set before InitializeComponent, so it is already in place when the XAML's
      // bindings are created.
      Data = data ?? new WindowDifferenceSurfaceModel();
      InitializeComponent();

      Loaded  += onLoaded;
      Closing += onClosing;
      Closed  += onClosed;

      // This subscription is what triggers recalculation when the lists or compaction ratio
      // change.
      Data.PropertyChanged += onDataChanged;
    }


    public WindowDifferenceSurfaceModel  Data
    {
      get { return (WindowDifferenceSurfaceModel)GetValue(dataProperty); }
      set { SetValue(dataProperty, value); }
    }


    private void onRemoveSelectedList1(object sender, RoutedEventArgs args)
    {
      // The selection is copied to a list first, because removing items from the bound collection
      // changes SelectedItems while it is being read.
      var andRemoveList = listboxList1.SelectedItems.Cast<ElevationLayerVariables>().ToList();
      Data.RemoveFromList1(andRemoveList);
    }

    private void onClearList1(object sender, RoutedEventArgs args)
    {
      Data.ClearList1();
    }


    private void onRemoveSelectedList2(object sender, RoutedEventArgs args)
    {
      var andRemoveList = listboxList2.SelectedItems.Cast<ElevationLayerVariables>().ToList();
      Data.RemoveFromList2(andRemoveList);
    }

    private void onClearList2(object sender, RoutedEventArgs args)
    {
      Data.ClearList2();
    }



    private void onDragEnterList1(object sender, DragEventArgs args)
    {
      // Move is shown when at least one layer can be parsed from the drag data; otherwise None
      // shows a no-drop cursor.
      bool anyValid = ParseArgs(args.Data).Any();

      if (anyValid)
      {
        args.Effects = DragDropEffects.Move;
      }
      else
      {
        args.Effects = DragDropEffects.None;
      }
    }

    private void onDragEnterList2(object sender, DragEventArgs args)
    {
      bool anyValid = ParseArgs(args.Data).Any();

      if (anyValid)
      {
        args.Effects = DragDropEffects.Move;
      }
      else
      {
        args.Effects = DragDropEffects.None;
      }
    }

    /// <summary>
    /// Reads the data only in the first format the data object offers. A List&lt;object&gt; is cast
    /// element by element, lazily. A single layer is wrapped in a one-item array. Anything else
    /// gives an empty sequence.
    /// </summary>
    public IEnumerable<ElevationLayerVariables> ParseArgs(IDataObject dataObject)
    {
      var datas = dataObject.GetData(dataObject.GetFormats()[0]) as List<Object>;
      if (datas != null)
      {
        return datas.Cast<ElevationLayerVariables>();
      }

      var converted = dataObject.GetData(dataObject.GetFormats()[0]) as ElevationLayerVariables;
      return converted != null ? new[] { converted } : Enumerable.Empty<ElevationLayerVariables>();
    }


    private void onDropInList1(object sender, DragEventArgs args)
    {
      var layers = ParseArgs(args.Data);
      // Beeps when no layer in the drop was added to list 1.
      var anyAdded = onDropInList1(layers);

      if (!anyAdded)
        Beeper.Beep();
    }

    private bool onDropInList1(IEnumerable<ElevationLayerVariables> layers)
    {
      var anyAdded = false;

      foreach (var layer in layers)
      {
        var layerIsDesignSurface = layer.SurfaceType == SurfaceType.DesignSurface;
        // With list 1 restricted, a design-surface layer is also sent to list 2. That call does
        // not send it back, because onDropInList2 forwards only original-surface layers, so the
        // recursion stops after one hop.
        if (Data.RestrictList1ToDesignSurfaces && layerIsDesignSurface)
        {
          onDropInList2(new[] { layer });
        }

        // The add to list 1 still happens for every layer; |= keeps the result true once any add
        // succeeds.
        anyAdded |= Data.AddToList1(layer);
      }

      return anyAdded;
    }

    private void onDropInList2(object sender, DragEventArgs args)
    {
      var layers = ParseArgs(args.Data);
      var anyAdded = onDropInList2(layers);

      if (!anyAdded)
        Beeper.Beep();
    }

    private bool onDropInList2(IEnumerable<ElevationLayerVariables> layers)
    {
      var anyAdded = false;

      foreach (var layer in layers)
      {
        var layerIsOriginalSurface = layer.SurfaceType == SurfaceType.OriginalSurface;
        if (Data.RestrictList2ToOriginalSurfaces && layerIsOriginalSurface)
        {
          // Mirror of the list-1 rule: an original-surface layer is also sent to list 1, which
          // does not forward it back.
          onDropInList1(new[] { layer });
        }

        anyAdded |= Data.AddToList2(layer);
      }

      return anyAdded;
    }


    private void onDataChanged(object sender, PropertyChangedEventArgs args)
    {
      switch (args.PropertyName)
      {
        // The returned task is not awaited, so the handler returns at once while the calculation
        // runs.
        case nameof(Data.List1):
        case nameof(Data.List2):
        case nameof(Data.CompactionRatio):
          calculateDifferencesAsync(Data.CompactionRatio);
          break;
      }
    }


    private async Task calculateDifferencesAsync(double compactionRatio, CancellationToken cancellationToken = default)
    {
      // Snapshotted so that a clip button pressed during the await does not change this run's
      // mode.
      var rangeClipMode = _currentRangeClipMode;

      // since this is a slow operation, extract stuff from node now, so we know it won't change when we get the opportunity to run the task
      if (Data.List1.Count == 0 || Data.List2.Count == 0)
      {
        // With either list empty there is nothing to subtract: any previous result is removed and
        // the statistics text is cleared.
        deleteResultLayer();
        showStatistics(null);
        return;
      }


      // Filled through the out parameter inside Task.Run. The two lists are copied on the UI
      // thread, so the worker task sees a fixed set of surfaces.
      SerializableGridLayer clippedSources = null;
      // NOTE! the order is known to matter. Don't switch it accidentally
      var designSurfaces  = new List<ElevationLayerVariables>(Data.List1);
      var originalSurfaces = new List<ElevationLayerVariables>(Data.List2);

      ElevationLayerVariables differenceLayer = null;

      var minimum = Data.DiffLowerValue;
      var maximum = Data.DiffHigherValue;

      // special case for when min and max are the same; we need a range, so
      // we expand both equally by a tiny amount. That renders to one shade of
      // magenta (just to warn that something is "off")

      if (rangeClipMode == RangeClipMode.ClipInside && minimum == maximum)
      {
        // For example, 1.5 and 1.5 become 1.4999 and 1.5001.
        minimum -= 0.00010;
        maximum += 0.00010;
      }


      // The object Start returns is disposed on every exit from this block, including the early
      // returns below.
      using (Data.BusyStatus.Start("Calculating difference"))
      {
        differenceLayer = await Task.Run(() => ElevationLayerVariables.CreateDifferenceLayer(designSurfaces, originalSurfaces, out clippedSources));
        cancellationToken.ThrowIfCancellationRequested();

        // If the window began closing during the await, the result is dropped without touching the
        // map.
        if (IsClosing)
          return;

        if (differenceLayer == null)
        {
          deleteResultLayer();
          showStatistics(null);
          return;
        }

        // Minimum and maximum come from the unclipped grid, so the colour scale spans the full
        // cut/fill range even when clipping follows.
        Data.DiffMinimum = differenceLayer.GridLayer.Stats.Minimum;
        Data.DiffMaximum = differenceLayer.GridLayer.Stats.Maximum;
        differenceLayer.SourceColorTableList       = ColorTablesLib.CreateZeroBalancedColorTableListMagentaToGreen(Data.DiffMaximum);
        cancellationToken.ThrowIfCancellationRequested();

        differenceLayer.SourceContinuousColorTable = new ContinuousColorTables(Data.DiffMinimum, Data.DiffMaximum, differenceLayer.SourceColorTableList, true);
        cancellationToken.ThrowIfCancellationRequested();

        if (rangeClipMode != RangeClipMode.None)
        {
          // Clipping is skipped when the chosen range equals the grid's extremes. For example,
          // with stats -2..3 and a range of -2..3 no cells would change.
          if ((Data.DiffLowerValue != Data.DiffMinimum) || (Data.DiffHigherValue != differenceLayer.GridLayer.Stats.Maximum)) // no need to clip if you're at the extremes
          {
            var oldGrid  = differenceLayer.GridLayer.Grid;
            var nullVal = differenceLayer.GridLayer.NullValue;
            if (rangeClipMode == RangeClipMode.ClipOutside)
            {
              // ClipOutside and ClipInside use the helpers for values outside or within [minimum,
              // maximum], passing the layer's null value to both.
              oldGrid = GridHelpers.ReplaceIfValueIsOutsideRange(oldGrid, minimum, maximum, nullVal, nullVal);
            }
            else if (rangeClipMode == RangeClipMode.ClipInside)
            {
              oldGrid = GridHelpers.ReplaceIfValueIsWithinRange(oldGrid, minimum, maximum, nullVal, nullVal);
            }
            cancellationToken.ThrowIfCancellationRequested();

            differenceLayer.GridLayer.Grid = oldGrid;
          }
        }

        differenceLayer.DisplayName        = "Cut/Fill Surface";
        differenceLayer.IsTemporaryLayer   = true;

        // The new result is passed together with the previously recorded result layer (null on the
        // first run).
        var data = Tuple.Create(differenceLayer, _existingDifferenceLayer, 0, true, (SerializableGridLayer)null);
        LayerAddDesignElevation.Execute(data, Data.MapControl);

        // Only the first result is recorded; later runs keep passing that same reference.
        if (_existingDifferenceLayer == null)
          _existingDifferenceLayer = differenceLayer;

        // One design surface is used as is; several are merged with CombineSurfaces before the
        // statistics are computed.
        var combinedDesignSurface    = designSurfaces.Count == 1 ? designSurfaces[0] : ElevationLayerVariables.CombineSurfaces(designSurfaces);
        var dummyDifferenceSurface   = new ElevationLayerVariables(false, 100, clippedSources)
        {
          DataUnits = "METERS",
        };

        var text = ElevationLayerVariables.GetStatisticsText(differenceLayer, combinedDesignSurface, dummyDifferenceSurface, compactionRatio, null, null, true);
        showStatistics(text);
      }
    }



    private void showStatistics(string stats)
    {
      Data.Statistics = stats;
    }

    private void deleteResultLayer()
    {
      // Nothing to remove if no result has been added yet.
      if (_existingDifferenceLayer == null)
        return;

      var         removed = new List<LayerVariables> { _existingDifferenceLayer };
      var         tuple   = Tuple.Create(Data.ElevationLayers, removed);
      LayersDelete.Execute(tuple, Data.MapControl);

      _existingDifferenceLayer = null;
    }

    private void onOk(object sender, RoutedEventArgs args)
    {
      _dialogResultOk = true;
      Close();
    }

    private void onCancel(object sender, RoutedEventArgs args)
    {
      Close();
    }

    private void onLoaded(object sender, RoutedEventArgs e)
    {
      //this is a one time deal
      Loaded -= onLoaded;
      // Loads the cached balancing options. Setting CompactionRatio on the model is one of the
      // changes onDataChanged reacts to.
      CacheUtil.PopulateFromCache(_balancing);

      Data.CompactionRatio = _balancing.CompactionRatio;
    }


    private void onClosing(object sender, CancelEventArgs e)
    {
      // Checked by calculateDifferencesAsync after its await, so a calculation finishing after
      // close adds no layer.
      IsClosing = true;
    }

    private void onClosed(object sender, EventArgs args)
    {
      // On OK, the compaction ratio is cached only when a result exists. Resetting the distance to
      // 0 shifts the list-1 grids back by the full offset.
      if (_dialogResultOk)
      {
        if (_existingDifferenceLayer != null)
        {
          _balancing.CompactionRatio = Data.CompactionRatio;
          CacheUtil.SaveCachableValues(_balancing);

          _existingDifferenceLayer.IsTemporaryLayer = false;
        }

        if (!KeepAlteredDesignSurface)
        {
          AlterDesignSurfaceDistance = 0;
        }
      }
      else
      {
        // On cancel, any height offset is undone first, then the temporary result layer is
        // removed.
        if (AlterDesignSurfaceDistance != 0)
        {
          AlterDesignSurfaceDistance = 0;
        }

        deleteResultLayer();
      }
    }

    private void listboxList1_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      List1HasItemsSelected = listboxList1.SelectedItems.Count > 0;
    }

    private void listboxList2_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      List2HasItemsSelected = listboxList2.SelectedItems.Count > 0;
    }

    /// <summary>
    /// Each list-1 grid is replaced by a new grid offset by the given amount, with the layer's null
    /// value passed to the helper, and the difference is then recalculated.
    /// </summary>
    private void applyDesignHeightDifference(double differenceInMeters)
    {
      foreach (var surface in Data.List1)
      {
        surface.GridLayer.Grid = GridHelpers.AddValueToNewGrid(surface.GridLayer.Grid, surface.GridLayer.NullValue, differenceInMeters);
      }


      calculateDifferencesAsync(Data.CompactionRatio);
    }


    public bool IsClosing { get; set; }


    public bool List1HasItemsSelected
    {
      get { return (bool)GetValue(List1HasItemsSelectedProperty); }
      set { SetValue(List1HasItemsSelectedProperty, value); }
    }
    public bool List2HasItemsSelected
    {
      get { return (bool)GetValue(List2HasItemsSelectedProperty); }
      set { SetValue(List2HasItemsSelectedProperty, value); }
    }
    public bool AlterDesignSurfaceHeight
    {
      get { return (bool)GetValue(AlterDesignSurfaceHeightProperty); }
      set { SetValue(AlterDesignSurfaceHeightProperty, value); }
    }

    public static void OnAlterDesignSurfaceHeightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var newVal         = (bool)e.NewValue;
      // Unchecking resets the distance; the distance callback then undoes the whole offset.
      if (!newVal)
      {
        ((WindowDifferenceSurface)d).AlterDesignSurfaceDistance = 0.0;
      }
    }
    public bool KeepAlteredDesignSurface
    {
      get { return (bool)GetValue(KeepAlteredDesignSurfaceProperty); }
      set { SetValue(KeepAlteredDesignSurfaceProperty, value); }
    }

    public static void OnKeepAlteredDesignSurfacePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }
    public double AlterDesignSurfaceDistance
    {
      get { return (double)GetValue(AlterDesignSurfaceDistanceProperty); }
      set { SetValue(AlterDesignSurfaceDistanceProperty, value); }
    }

    public static void OnAlterDesignSurfaceDistancePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var newVal         = (double)e.NewValue;
      var oldVal         = (double)e.OldValue;

      // For example, 0 → 0.5 adds 0.5, 0.5 → 0.2 adds -0.3, and 0.2 → 0 adds -0.2, giving back the
      // original heights.
      var diff = newVal - oldVal;

      ((WindowDifferenceSurface)d).applyDesignHeightDifference(diff);
    }

    private async void buttonClipInside_Click(object sender, RoutedEventArgs e)
    {
      // Each clip button sets the mode and then recalculates with it.
      _currentRangeClipMode = RangeClipMode.ClipInside;
      await calculateDifferencesAsync(Data.CompactionRatio);
    }

    private async void buttonClipOutside_Click(object sender, RoutedEventArgs e)
    {
      _currentRangeClipMode = RangeClipMode.ClipOutside;
      await calculateDifferencesAsync(Data.CompactionRatio);
    }

    private async void buttonClipNone_Click(object sender, RoutedEventArgs e)
    {
      _currentRangeClipMode = RangeClipMode.None;
      await calculateDifferencesAsync(Data.CompactionRatio);

    }

    private void onRemove(object sender, RoutedEventArgs e)
    {
      var button = sender as FrameworkElement;

      if (button != null)
      {
        // The clicked element's DataContext is the row's layer. It is removed from list 1 if found
        // there, otherwise from list 2.
        var layer = button.DataContext as ElevationLayerVariables;


        if (layer != null)
        {
          if (Data.List1.Contains(layer))
          {
            Data.List1.Remove(layer);
          }
          else if (Data.List2.Contains(layer))
          {
            Data.List2.Remove(layer);
          }
        }
      }
    }

  }
}
