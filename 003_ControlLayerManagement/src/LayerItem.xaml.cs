/*
 * Implements one row of a layer list, bound to a LayerVariables data context, with a name, an
 * active checkbox, an opacity slider and a thumbnail. Each user action becomes a call to a
 * Commands entry, passing a tuple that starts with the layer collection of the nearest LayersList
 * ancestor and the layer's index in it. Opacity changes in the model are copied back to the slider
 * under a flag so they are not sent out again as commands. A left press and release with little
 * movement selects the layer; moving farther first starts a drag-and-drop carrying the
 * LayerVariables.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading;

using ControlLayerManagement.Models;

namespace ControlLayerManagement
{
	public partial class LayerItem : UserControl
	{
		public static readonly RoutedEvent LayerRemoveEvent = EventManager.RegisterRoutedEvent("LayerRemove", RoutingStrategy.Bubble, typeof(LayerEventHandler), typeof(LayerItem));
		/// <summary>
		/// Squared distance, so sqrt is avoided: a move of dx=3, dy=4 gives 9+16=25, which is not
		/// below the threshold and starts a drag.
		/// </summary>
		const int DRAG_DROP_MOVE_THRESHOLD2 = 25;

		public enum InsertionIndication { Above, Below, None }

		public LayerItem()
		{
			// Attached before InitializeComponent, so a DataContext change raised during
			// initialization is also seen.
			DataContextChanged += onDataContextChanged;

			InitializeComponent();
			// Created disabled; the 0.3 s interval is the quiet period used to debounce thumbnail
			// resizing.
			_resizeTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(0.3), IsEnabled = false };
			_resizeTimer.Tick += onResizeTimerTick;

			textblockName.PreviewMouseDown += textblockName_PreviewMouseDown;
			textboxNameEditor.LostFocus += textboxNameEditor_LostFocus;
			textboxNameEditor.KeyDown += textboxNameEditor_KeyDown;

			MouseDown += onMouseDown;
			MouseMove += onMouseMove;
			MouseUp += onMouseUp;

			checkboxIsActive.Click += checkboxIsActive_Click;
			sliderOpacity.ThumbDragStarted += sliderOpacity_ThumbDragStarted;
			sliderOpacity.ThumbDragCompleted += sliderOpacity_ThumbDragCompleted;
			sliderOpacity.ValueChanged += sliderOpacity_ValueChanged;
		}

		private bool _ctrlKeyIsPressed { get { return Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl); } }

		#region Layer collection and variables

		private LayerVariables _layerVariables { get; set; }
		/// <summary>
		/// The ancestor search runs on first use only and the result is cached, so first use must
		/// happen while this item sits under a LayersList.
		/// </summary>
		private LayerVariablesCollection _layersCollection
		{
			get
			{
				if (_layersCollection_ == null)
				{
					LayersList parentLayersList = CommonLib.HelperCode.UIHelper.FindAncestor<LayersList>(this);
					_layersCollection_ = parentLayersList.Layers;
				}
				return _layersCollection_;
			}
		}
		private LayerVariablesCollection _layersCollection_;

		private void onDataContextChanged(object sender, DependencyPropertyChangedEventArgs args)
		{
			// A data context of any other type leaves this null, and the later commands would then
			// look up a null layer.
			_layerVariables = args.NewValue as LayerVariables;

			if (_layerVariables != null)
			{
				// Removing before adding keeps a repeated assignment of the same object from
				// subscribing twice.
				_layerVariables.PropertyChanged -= onLayerVariablesPropertyChanged;
				_layerVariables.PropertyChanged += onLayerVariablesPropertyChanged;
				updateOpacity(_layerVariables.Opacity);
			}
		}
		private void onLayerVariablesPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
		{
			if (args.PropertyName == nameof(_layerVariables.Opacity))
				updateOpacity(_layerVariables.Opacity);
		}

		#endregion Layer collection and variables

		#region UI events

		private LayersList _parentLayersList { get { return _parentLayersList_ ?? (_parentLayersList_ = CommonLib.HelperCode.UIHelper.FindAncestor<LayersList>(this)); } }
		private LayersList _parentLayersList_;

		/// <summary>
		/// The flag makes sliderOpacity_ValueChanged ignore this programmatic change, so a model
		/// update is not sent back as a new command.
		/// </summary>
		private void updateOpacity(double value)
		{
			_ignoreSliderValueChange = true;
			sliderOpacity.Value = value;
			_ignoreSliderValueChange = false;
		}

		private bool _sliderOpacityDragInProgress = false;
		private double _sliderDragStartValue = 0;
		bool _ignoreSliderValueChange = false;

		private void sliderOpacity_ThumbDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs args)
		{
			_sliderDragStartValue = sliderOpacity.Value;
			_sliderOpacityDragInProgress = true;
		}

		/// <summary>
		/// During a drag, each value change is sent with dragging=true and no undo value; this
		/// final call sends dragging=false with the start value. Dragging 0.2 to 0.8 ends with one
		/// command holding 0.8 and undo value 0.2.
		/// </summary>
		private void sliderOpacity_ThumbDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs args)
		{
			changeOpacity(false, _sliderDragStartValue);
			_sliderOpacityDragInProgress = false;
		}
		private void sliderOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> args)
		{
			if (_ignoreSliderValueChange)
				return;
			changeOpacity(_sliderOpacityDragInProgress);
		}

		private void changeOpacity(bool dragging, double? undoValue = null)
		{
			int index = _layersCollection.IndexOf(_layerVariables);
			// Tuple order is collection, index, new opacity, dragging flag, undo value.
			Tuple<LayerVariablesCollection, int, double, bool, double?> args = Tuple.Create(_layersCollection, index, sliderOpacity.Value, dragging, undoValue);
			Commands.VisibilitySet.Execute(args, this);
		}
		
		private void checkboxIsActive_Click(object sender, RoutedEventArgs e)
		{
			int index = _layersCollection.IndexOf(_layerVariables);
			bool active = checkboxIsActive.IsChecked.Value;
			Tuple<LayerVariablesCollection, int, bool, bool> args = Tuple.Create(_layersCollection, index, active, true);
			Commands.ActivateIndividual.Execute(args, this);
		}

		private void textblockName_PreviewMouseDown(object sender, MouseButtonEventArgs args)
		{
			// A right press switches to the editor, and Handled stops further handling of this
			// press. Focus is queued on the dispatcher so it runs after the current mouse event
			// finishes.
			if (args.RightButton == MouseButtonState.Pressed)
			{
				textblockName.Visibility = System.Windows.Visibility.Hidden;
				textboxNameEditor.Text = _layerVariables.DisplayName;
				textboxNameEditor.Visibility = System.Windows.Visibility.Visible;
				args.Handled = true;

				this.Dispatcher.BeginInvoke((ThreadStart)(() =>
				{
					textboxNameEditor.Focus();
					textboxNameEditor.SelectAll();
				}));
			}
		}

		private void textboxNameEditor_LostFocus(object sender, RoutedEventArgs args)
		{
			// finishNameEdit hides the editor before clearing focus, so the LostFocus that causes
			// is ignored here and the name is not committed twice.
			if (textboxNameEditor.Visibility == System.Windows.Visibility.Visible)
				finishNameEdit(true);
		}

		private void textboxNameEditor_KeyDown(object sender, KeyEventArgs args)
		{
			if (args.Key == Key.Return)
			{
				finishNameEdit(true);
				return;
			}
			if (args.Key == Key.Escape)
			{
				finishNameEdit(false);
				return;
			}
		}

		/// <summary>
		/// With edited=false the typed text is dropped; the next edit reloads the editor from
		/// DisplayName.
		/// </summary>
		private void finishNameEdit(bool edited)
		{
			textboxNameEditor.Visibility = System.Windows.Visibility.Hidden;
			textblockName.Visibility = System.Windows.Visibility.Visible;
			Keyboard.ClearFocus();

			if (edited)
			{
				int index = _layersCollection.IndexOf(_layerVariables);
				Tuple<LayerVariablesCollection, int, string> args = Tuple.Create(_layersCollection, index, textboxNameEditor.Text);
				Commands.LayerSetDisplayName.Execute(args, this);
			}
		}

		private void onRemove(object sender, RoutedEventArgs args)
		{
			LayerVariablesCollection lfm = _layersCollection;
			var layerVars = _layerVariables;
			if (null == layerVars)
				return;
			int index = lfm.IndexOf(layerVars);
			// IndexOf returns -1 when the layer is no longer in the collection; no delete is
			// issued then.
			if (index >= 0)
			{
				Tuple<LayerVariablesCollection, int> collAndIndex = Tuple.Create(lfm, index);
				Commands.LayerDelete.Execute(collAndIndex, this);
			}
		}

		/// <summary>
		/// Wraps the bubbling LayerRemoveEvent, so handlers added here receive it through
		/// AddHandler.
		/// </summary>
		public event LayerEventHandler LayerRemove { add { AddHandler(LayerRemoveEvent, value); } remove { RemoveHandler(LayerRemoveEvent, value); } }

		#endregion UI events

		#region Thumb size binding

		private void viewboxThumbview_SizeChanged(object sender, SizeChangedEventArgs args)
		{
			// With an image present, each size change restarts the timer, so only the size left
			// after 0.3 s without changes is applied; without an image it is applied at once.
			if (Thumbview.Source != null)
			{
				_resizeTimer.IsEnabled = true;
				_resizeTimer.Stop();
				_resizeTimer.Start();
			}
			else
				changeThumbviewSize(args.NewSize.Width, args.NewSize.Height);
		}

		private void onResizeTimerTick(object sender, EventArgs e)
		{
			// Disabling makes the timer fire once; the current ActualWidth and ActualHeight are
			// read because the event arguments are gone.
			_resizeTimer.IsEnabled = false;
			changeThumbviewSize(viewboxThumbview.ActualWidth, viewboxThumbview.ActualHeight);
		}

		private void changeThumbviewSize(double width, double height)
		{
			var dc = this.DataContext as LayerVariables;
			if (dc != null)
				dc.ThumbviewDimensions = new Size(width, height);
		}

		#region Drag and drop

		private bool _mouseDown;
		private bool _dragPerformed;
		private Point _mouseDownPoint;

		private void onMouseDown(object sender, MouseButtonEventArgs args)
		{
			// Any button starts a press; only a left release ends it in onMouseUp.
			_mouseDown = true;
			_mouseDownPoint = args.GetPosition(this);
			_dragPerformed = false;
		}

		private void onMouseMove(object sender, MouseEventArgs args)
		{
			if (!_mouseDown)
				return;

			// Only one drag per press. DoDragDrop blocks until the drop ends.
			if (_dragPerformed)
				return;

			Point pos = args.GetPosition(this);
			var dx = pos.X - _mouseDownPoint.X;
			var dy = pos.Y - _mouseDownPoint.Y;

			if ((dx * dx + dy * dy) < DRAG_DROP_MOVE_THRESHOLD2)
				return;

			_dragPerformed = true;
			DragDrop.DoDragDrop(this, new DataObject(_layerVariables), DragDropEffects.Copy | DragDropEffects.Move);
		}

		private void onMouseUp(object sender, MouseButtonEventArgs args)
		{
			if (args.ChangedButton != MouseButton.Left)
				return;

			// set actual state
			_mouseDown = false;

			// but if we've been dragging we don't get these
			if (_dragPerformed)
				return;

			// A plain click selects the layer. A Ctrl-click toggles it: a selected layer gives
			// active=false, and ctrlPressed=true is passed along.
			bool active = true;
			bool ctrlPressed = false;
			if (_ctrlKeyIsPressed)
			{
				active = !_layerVariables.IsSelected;
				ctrlPressed = true;
			}
			int index = _layersCollection.IndexOf(_layerVariables);
			Tuple<LayerVariablesCollection, int, bool, bool> args2 = Tuple.Create(_layersCollection, index, active, ctrlPressed);
			Commands.SelectIndividual.Execute(args2, this);
		}
		#endregion Drag and drop

		private readonly DispatcherTimer _resizeTimer;
		#endregion Thumb size binding
	}
}
