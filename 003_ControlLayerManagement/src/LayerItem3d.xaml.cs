/*
 * A WPF list item that binds to a LayerVariables DataContext and keeps its 3D-visibility checkbox
 * and the layer's IsActiveIn3d in step in both directions. When the layer reports an IsActiveIn3d
 * change, the item updates the checkbox and raises a bubbling routed event carrying the layer.
 * Thumbnail size changes are pushed into the layer's ThumbviewDimensions, and while an image is
 * shown they are debounced through a one-shot DispatcherTimer. The file also defines routed event
 * args for layers and file drops, and a Slider subclass that exposes its thumb drag events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using ControlLayerManagement.Models;
using TopoLib;

namespace ControlLayerManagement
{
  /// <summary>
  /// Interaction logic for LayerItem3d.xaml
  /// </summary>
  public partial class LayerItem3d : UserControl
  {
    #region Constant Values

    /// <summary>
    /// Milliseconds of quiet after the last size change before the thumbview size is pushed; each
    /// new change restarts the wait.
    /// </summary>
    private const int RESIZE_REDRAW_DELAY = 300;

    #endregion

    #region Events & Handlers

    /// <summary>
    /// Bubbles, so one handler on an ancestor can hear visibility changes from every layer item;
    /// the args carry the LayerVariables.
    /// </summary>
    public static readonly RoutedEvent LayerVisibilityIn3dChangedEvent = EventManager.RegisterRoutedEvent(
    "LayerVisibilityIn3dChanged", RoutingStrategy.Bubble, typeof(LayerEventHandler), typeof(LayerItem3d));

    public event LayerEventHandler LayerVisibilityIn3dChanged
    {
      add { AddHandler(LayerVisibilityIn3dChangedEvent, value); }
      remove { RemoveHandler(LayerVisibilityIn3dChangedEvent, value); }
    }

    #endregion

    #region Public Types

    public enum InsertionIndication
    {
      Above,
      Below,
      None
    }

    #endregion

    #region Constructors

    public LayerItem3d()
    {
      DataContextChanged += onDataContextChanged;

      InitializeComponent();

      // Starts disabled; only a size change while a thumbnail image is shown turns it on.
      _resizeTimer = new DispatcherTimer
                     {
                       Interval = new TimeSpan(0, 0, 0, 0, RESIZE_REDRAW_DELAY),
                       IsEnabled = false
                     };
      _resizeTimer.Tick += onResizeTimerTick;

      // Push the checkbox state to the layer when the user clicks it
      checkboxIsVisibleIn3d.Click += checkboxIsVisibleIn3d_Click;
    }

    #endregion

    #region Event Handlers

    private void onDataContextChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
      // Unhooking the previous layer stops this item from reacting to a layer it no longer shows.
      LayerVariables oldLayerVariables = args.OldValue as LayerVariables;
      if (oldLayerVariables != null)
      {
        oldLayerVariables.PropertyChanged -= onLayerVariablesPropertyChanged;
      }

      // A DataContext of any other type leaves _layerVariables null, and nothing is subscribed.
      _layerVariables = args.NewValue as LayerVariables;
      if (_layerVariables != null)
      {
        _layerVariables.PropertyChanged += onLayerVariablesPropertyChanged;
      }
    }

    private void onLayerVariablesPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
      // Opacity changes return here and are neither mirrored nor raised.
      if (args.PropertyName == "Opacity")
      {
        // The Opacity is handled in LayerManagerControl
        return;
      }

      // Runs whether the change came from this checkbox or from elsewhere, so the routed event is
      // raised for both.
      if (args.PropertyName == "IsActiveIn3d")
      {
        checkboxIsVisibleIn3d.IsChecked = _layerVariables.IsActiveIn3d;

        LayerEventArgs newArgs = new LayerEventArgs(LayerVisibilityIn3dChangedEvent, this, _layerVariables);
        RaiseEvent(newArgs);
      }
    }

    /// <summary>
    /// Copies the checkbox state into the layer's IsActiveIn3d.
    /// </summary>
    void checkboxIsVisibleIn3d_Click(object sender, RoutedEventArgs e)
    {
      // If the layer raises PropertyChanged for IsActiveIn3d, this assignment leads back to
      // onLayerVariablesPropertyChanged, which raises the routed event.
      _layerVariables.IsActiveIn3d = checkboxIsVisibleIn3d.IsChecked.Value;
    }

    #endregion

    #region Thumbview Sizing

    /// <summary>
    /// While a thumbnail image is shown, size changes are delayed through
    /// the resize timer; otherwise the new size is passed on directly.
    /// </summary>
    void viewboxThumbview_SizeChanged(object sender, SizeChangedEventArgs args)
    {
      // With an image shown, every resize restarts the countdown; changes at 0, 100 and 250 ms
      // give a single push at 550 ms.
      if (Thumbview.Source != null)
      {
        // Restart the timer
        _resizeTimer.IsEnabled = true;
        // Stop then Start resets the countdown; setting IsEnabled alone would leave a running
        // timer on its old schedule.
        _resizeTimer.Stop();
        _resizeTimer.Start();
      }
      else
      {
        changeThumbviewSize(args.NewSize.Width, args.NewSize.Height);
      }
    }

    void onResizeTimerTick(object sender, EventArgs e)
    {
      // Disabling here makes the timer one-shot until the next resize enables it again.
      _resizeTimer.IsEnabled = false;
      // Reads the viewbox's actual size at tick time, so the final size after the burst of resizes
      // is used.
      changeThumbviewSize(viewboxThumbview.ActualWidth, viewboxThumbview.ActualHeight);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Whether a CTRL key is pressed
    /// </summary>
    private bool _ctrlKeyIsPressed => Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

    private LayerVariables _layerVariables { get; set; }

    #endregion

    #region Private Members

    private readonly DispatcherTimer _resizeTimer;

    private void changeThumbviewSize(double width, double height)
    {
      // Writes nothing when the DataContext is not a LayerVariables.
      LayerVariables layerVariables = DataContext as LayerVariables;
      if (layerVariables != null)
      {
        layerVariables.ThumbviewDimensions = new Size(width, height);
      }
    }
    #endregion

  }

  #region EventArgs

  /// <summary>
  /// Carries the layer whose state changed; this item raises it for LayerVisibilityIn3dChanged.
  /// </summary>
  public class LayerEventArgs : RoutedEventArgs
  {
    public LayerEventArgs(RoutedEvent routedEvent, object source, LayerVariables layerData) :
      base(routedEvent, source)
    {
      LayerVariables = layerData;
    }

    public LayerVariables LayerVariables { get; }
  }

  public class FileDropEventArgs : RoutedEventArgs
  {
    public FileDropEventArgs(RoutedEvent routedEvent, object source, string filename, LayerVariablesCollection layersCollection) :
      base(routedEvent, source)
    {
      Filename = filename;
      LayersCollection = layersCollection;
    }

    public string Filename { get; }

    public LayerVariablesCollection LayersCollection { get; }
  }

  #endregion

  #region TrackBar

  /// <summary>
  /// Makes the thumb's drag start, delta and completion available as public events, each raised
  /// after the base Slider handling.
  /// </summary>
  public class ThumbSlider : Slider
  {
    protected override void OnThumbDragStarted(System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
      base.OnThumbDragStarted(e);
      // The null check skips the call when no handler is attached.
      if (ThumbDragStarted != null)
      {
        ThumbDragStarted(this, e);
      }
    }
    public delegate void ThumbDragStartedHandler(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e);
    public event ThumbDragStartedHandler ThumbDragStarted;

    protected override void OnThumbDragCompleted(System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
      base.OnThumbDragCompleted(e);
      if (ThumbDragCompleted != null)
      {
        ThumbDragCompleted(this, e);
      }
    }
    public delegate void ThumbDragCompletedHandler(object sender,
                          System.Windows.Controls.Primitives.DragCompletedEventArgs e);
    public event ThumbDragCompletedHandler ThumbDragCompleted;

    protected override void OnThumbDragDelta(System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
      base.OnThumbDragDelta(e);
      if (ThumbDragDelta != null)
      {
        ThumbDragDelta(this, e);
      }
    }
    public delegate void ThumbDragDeltaHandler(object sender,
                          System.Windows.Controls.Primitives.DragDeltaEventArgs e);
    public event ThumbDragDeltaHandler ThumbDragDelta;
  }

  #endregion

  public class Naming
  {
    public static readonly string SweepTool = "Drains & Banks";
  }
}
