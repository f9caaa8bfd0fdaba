/*
 * A second-step dialog of the Autodrains tool. It shares its AutodrainsData DataContext with the
 * owner window and turns the computed Paths into the data's ResultLayer. That layer is either a
 * plain guide polyline or a sweep surface over the visible elevations. It then caches the editor
 * settings and closes. Back hides this window and shows the owner again.
 */
using System.Windows;
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ControlOverlays.SurfaceSweepTool;


namespace ControlOverlays.AutodrainsTool
{
	public partial class WindowAutodrainToLayer :
		WindowBase
	{

		/// <summary>
		/// Returns null when DataContext is unset or is not an AutodrainsData.
		/// </summary>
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

		public WindowAutodrainToLayer()
			: base()
		{

			InitializeComponent();
		}

		private void buttonCreateGuides_Click( object sender, RoutedEventArgs e )
		{
			// Guides are just the paths as a polyline, with angle, distance and slope labels
			// turned off.
			_data.ResultLayer = new PolylineOverlay( _data.Paths ) {
				DisplayName = "Autodrains Guides",
				ShowAngles = false,
				ShowDistances = false,
				ShowSlopes = false,
			};
			// Cached so that the next load of WindowAutodrains restores these settings through
			// LoadCachedProperties.
			_editor.CacheProperties();

			// Closing this window fires the owner's layerCreatorWindow_Closed handler, which
			// closes the owner as well.
			this.Close();
		}

		private void buttonCreateDrains_Click( object sender, RoutedEventArgs e )
		{
			// This polyline is handed to the sweep surface, which uses the currently visible
			// elevation layers as its surface raster.
			PolylineOverlay l = new PolylineOverlay(_data.Paths) { DisplayName = "Autodrains"};
			_data.ResultLayer = new SweepSurfaceOverlay( _data.BusyStatus, l, false ) {
				DisplayName      = "Autodrains",
				ShowAngles       = false,
				ShowDistances    = false,
				ShowSlopes       = false,
				SelectedSurfaceRaster = _data.ElevationLayers.GetVisibleElevations(),
			};
			_editor.CacheProperties();

			this.Close();
		}

		private void buttonCancel_Click( object sender, RoutedEventArgs e )
		{
			Close();
		}

		private void buttonBack_Click( object sender, RoutedEventArgs e )
		{
			// Hide, not Close, so that Closed does not fire and close the owner, and so the
			// owner's cached instance can be shown again.
			Hide();

			Owner.Show();
		}
	}
}
