/*
 * Window bound to a PolylineToMarkersData, driving the editor stored in that data's Editor
 * property. Loading the window and pressing Apply both run Update. OK and Close call OnClosing
 * first; OK also activates the data's result overlay and inserts it into the project's layers if
 * it exists. After closing, the temporary drawing layer is cleared.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlOverlays.Models;

#nullable enable

namespace ControlPolylineToMarkers
{
	/// <summary>
	/// Interaction logic for WindowPolylineToMarkers.xaml
	/// </summary>
	public partial class WindowPolylineToMarkers : WindowBase
	{
		public WindowPolylineToMarkers() : base()
		{
			InitializeComponent();

			Loaded += onLoaded;
			Closing += onClosing;
			Closed += onClosed;
		}

		private PolylineToMarkersData? _data => DataContext as PolylineToMarkersData;

		/// <summary>
		/// Both accessors depend on DataContext, which CreateControlWindow sets to the editor's
		/// layer.
		/// </summary>
		private PolylineToMarkersEditor? _editor => _data!.Editor as PolylineToMarkersEditor;

		private void onClosing(object sender, CancelEventArgs args)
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
			// The overlay is inserted at the front of the list, and only when the data holds a
			// result.
			if (_data is {ResultPointOverlay: not null} )
			{
				_data.ResultPointOverlay.IsActive = true;
				_data.ProjVars!.OverlayLayers.Insert(0, _data.ResultPointOverlay);
			}
			Close();
		}

		private void onClose(object sender, RoutedEventArgs args)
		{
			_editor!.OnClosing();

			Close();
		}

		private void onClosed(object? sender, EventArgs args)
		{
			_editor!.Clear();
		}
	}
}
