/*
 * Window bound to a PolylineToPolygonData, driving the editor stored in that data's Editor
 * property. Loading the window and pressing Apply both run Update. OK and Close call OnClosing
 * first; OK also activates the data's result polygon overlay and inserts it at the front of the
 * project's layers. After closing, the cached settings are saved and the temporary drawing layer
 * is cleared.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlOverlays.Models;

#nullable enable

namespace ControlPolylineToPolygon
{
	/// <summary>
	/// Interaction logic for WindowPolylineToPolygon.xaml
	/// </summary>
	public partial class WindowPolylineToPolygon : WindowBase
	{
		public WindowPolylineToPolygon()
		{
			InitializeComponent();

			Loaded += onLoaded;
			Closing += onClosing;
			Closed += onClosed;
		}

		private PolylineToPolygonData? _data => DataContext as PolylineToPolygonData;

		private PolylineToPolygonEditor? _editor => _data!.Editor as PolylineToPolygonEditor;

		private void onClosing(object? sender, CancelEventArgs args)
		{
			_editor!.OnClosing();
		}

		private void onLoaded(object sender, System.EventArgs args)
		{
			_editor!.Update();
		}

		private void onApply(object sender, RoutedEventArgs args)
		{
			_editor!.Update();
		}

		private void onOk(object sender, RoutedEventArgs args)
		{
			_editor!.OnClosing();

			// The overlay is inserted only when a run has completed and stored a result.
			if (_data is {ResultPolygonOverlay: not null} )
			{
				_data.ResultPolygonOverlay.IsActive = true;
				_data.ProjVars!.OverlayLayers.Insert(0, _data.ResultPolygonOverlay);
			}

			Close();
		}

		private void onClose(object sender, RoutedEventArgs args)
		{
			_editor!.OnClosing();

			Close();
		}

		private void onClosed(object? sender, System.EventArgs args)
		{
			// Saving here lets the next PolylineToPolygonData constructor restore the width,
			// truncate-ends and close-line settings.
			CacheUtil.CacheValues(_data!);
			_editor!.Clear();
		}
	}
}
