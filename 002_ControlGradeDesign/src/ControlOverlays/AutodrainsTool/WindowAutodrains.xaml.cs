/*
 * The first-step dialog of the Autodrains tool. On load it restores cached settings and runs an
 * editor update. It lets the user add stop lines, delete them, or import them by dragging linework
 * layers onto it. Apply recomputes the result if the settings are dirty, then hides this window
 * and shows a lazily created WindowAutodrainToLayer that edits the same data. When that child
 * closes, this window closes too. Closing this window cancels busy work and clears the editor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections;
using GongSolutions.Wpf.DragDrop;
using Xceed.Wpf.Toolkit;
using NGettext.Wpf;
using MapLib;
using CommonWindows.HelperCode;
using CommonLib.HelperCode;
using ControlOverlays.Models;
using ControlLayerManagement.Models;
using ControlOverlays.SurfaceSweepTool;
using MapLib.Design_Tools;

namespace ControlOverlays.AutodrainsTool
{
	public partial class WindowAutodrains :
		WindowBase,
		IDropTarget
	{
		#region main controls

		private AutodrainsData _data {
			get {
				return DataContext as AutodrainsData;
			}
		}

		private AutodrainsEditor _editor {
			get {
				return _data.Editor as AutodrainsEditor;
			}
		}

		/// <summary>
		/// Created once, on first access of LayerCreatorWindow, then reused after Back hides and
		/// reshows it.
		/// </summary>
		private WindowAutodrainToLayer _layerCreatorWindow;

		public WindowAutodrainToLayer LayerCreatorWindow {
			get {
				if (_layerCreatorWindow == null) {
					// The same DataContext makes both windows work on one AutodrainsData. Setting
					// Owner lets the child's Back button call Owner.Show.
					_layerCreatorWindow = new WindowAutodrainToLayer {
						DataContext = _data,
						Owner = this,
					};

					// Finishing or cancelling in the child closes this window as well.
					_layerCreatorWindow.Closed += layerCreatorWindow_Closed;
				}

				return _layerCreatorWindow;
			}
		}

		#endregion
		#region public methods

		public WindowAutodrains()
			: base()
		{
			InitializeComponent();

			Loaded += new RoutedEventHandler( onLoaded );
			Closing += new System.ComponentModel.CancelEventHandler( onClosing );
			Closed += new EventHandler( onClosed );
		}

		#endregion
		#region events

		private void onLoaded( object sender, EventArgs args )
		{
			_editor.LoadCachedProperties();
			_editor.Update();
		}

		private void onClosing( object sender, System.ComponentModel.CancelEventArgs args )
		{
			_data.BusyStatus.Cancel();
			// WPF closes owned windows together with their owner. The handler is removed so the
			// child's Closed event does not call Close on this already-closing window.
			if (_layerCreatorWindow != null) {
				_layerCreatorWindow.Closed -= layerCreatorWindow_Closed;
			}
		}

		private void onClosed( object sender, EventArgs args )
		{
			// The editor is cleared only after the window has fully closed.
			_editor.Clear();
		}

		#region control events

		private void buttonUpdate_Click( object sender, RoutedEventArgs e )
		{
			_editor.Update();
		}

		private async void buttonApply_Click( object sender, RoutedEventArgs e )
		{
			// With no paths there is nothing to turn into a layer, so the window stays open.
			if ( !_data.HasPaths ) {
				return;
			}

			bool success = true;

			if ( _data.IsDirty ) {
				// A running operation is cancelled before recomputing. Without this step, a stale
				// update could compete with UpdateAsync.
				_data.BusyStatus.Cancel();
				success = await _editor.UpdateAsync();
			}

			// If the update fails, this window stays open and nothing is cached.
			if ( success ) {
				_editor.CacheProperties();
				Hide();
				LayerCreatorWindow.Show();
			}
		}

		private void layerCreatorWindow_Closed( object sender, EventArgs e )
		{
			Close();
		}

		private void buttonCancel_Click( object sender, RoutedEventArgs e )
		{
			Close();
		}

		private void addStopLineButton_Click(object sender, RoutedEventArgs e) {
			// The new stop line gets its number from getNewStopLineName and starts with no points.
			// It becomes the selected line, presumably so clicks add points to it.
			_data.SelectedStopLine = new Tuple<int, ObservableCollection<Point>>(_data.getNewStopLineName(), new ObservableCollection<Point>());
			_data.StopLines.Add(_data.SelectedStopLine);
			_editor.updateStopLines();
		}

		private void helpStopLineButton_Click(object sender, RoutedEventArgs e) {
			MessageBoxHelper.Show(
				Translation._("Create walls that Autodrains can't go through. Use to funnel Autodrains in the direction you wish.") + Environment.NewLine +
				Translation._("(You can use existing lines by dragging guides to here.)"),
				Translation._("Help"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}
		#endregion
		#endregion
		void IDropTarget.DragOver(IDropInfo dropInfo)
		{
			// Linework layers, given alone or inside a list, are accepted as a copy. SweepLine
			// data is marked NotHandled, so it falls through to other drop handling even if the
			// Copy effect was also set.
			if (dropInfo.Data is IExportToLineworkWithUtmInfo ||
				(dropInfo.Data is IEnumerable<object> && (dropInfo.Data as IEnumerable<object>).OfType<IExportToLineworkWithUtmInfo>().Any())) {
				dropInfo.Effects = DragDropEffects.Copy;
			}
			if (dropInfo.Data is SweepLine ||
				(dropInfo.Data is IEnumerable<object> && (dropInfo.Data as IEnumerable<object>).OfType<SweepLine>().Any())) {
				dropInfo.NotHandled = true;
			}
		}

		void IDropTarget.Drop(IDropInfo dropInfo)
		{
			// A single layer is wrapped in an array, while a list is filtered to its linework
			// items. The drop counts as not handled when no lines were imported.
			dropInfo.NotHandled = ( OnDrop( dropInfo.Data as IExportToLineworkWithUtmInfo != null ? new IExportToLineworkWithUtmInfo[] { dropInfo.Data as IExportToLineworkWithUtmInfo } : (dropInfo.Data as IEnumerable<object>)?.OfType<IExportToLineworkWithUtmInfo>() ) == 0 );
		}

		public int OnDrop( IEnumerable<IExportToLineworkWithUtmInfo> layers )
		{
			// Null reaches here when the dropped data is neither a layer nor a list.
			if ( layers == null || !layers.Any() ) {
				return 0;
			}

			int count = 0;
			using ( _data.BusyStatus?.Start( "Calculating" ) ) {
				foreach ( IExportToLineworkWithUtmInfo layer in layers ) {
					// ImportLayer returns how many lines it added. For example, two layers giving
					// 3 and 2 lines report "5 lines".
					count += _data.ImportLayer( layer );
				}
			}
			if ( count != 0 ) {
				_editor.updateStopLines();
				MessageBoxHelper.ShowNonblocking( "Successfully brought in " + count.ToString() + " lines.", "", MessageBoxButton.OK, MessageBoxImage.None );
			}
			return count;
		}

		private void deleteStopPath(object sender, RoutedEventArgs e) {
			if (sender is FrameworkElement) {
				var item = (sender as FrameworkElement).DataContext as Tuple<int, ObservableCollection<Point>>;
				if (item != null) {
					// The selection moves up one row after the removal. For example, index 3
					// becomes 2, while index 1 or 0 becomes 0. Errors while setting the index are
					// ignored.
					var selectedIndex = stopLinesListBox.SelectedIndex;
					_data.StopLines.Remove(item);
					try {
						if (_data.StopLines?.Count > 0) {
							stopLinesListBox.SelectedIndex = selectedIndex > 1 ? selectedIndex - 1 : 0;
						}
					} catch { }
					_editor.updateStopLines();
				}
			}
		}
	}
}
