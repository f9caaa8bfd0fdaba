/*
 * Window for the directional depressions tool, bound to DirectionalDepressionsData and driving its
 * editor. Loading and Apply recalculate, closing stops any running calculation, and the Closed
 * event removes the temporary raster. The close button also, when OutputSurfaceLayer is set and a
 * result exists, wraps the result raster in a new error-type elevation layer and adds it through
 * the LayerAddDesignElevation command.
 */
using System;
using System.ComponentModel;
using System.Windows;

using static ControlLayerManagement.Commands;
using ControlLayerManagement.Models;

using MapLib;

using ControlRotatorKnob;

namespace ControlDirectionalDepressions
{
	public partial class WindowDirectionalDepressions
		: CommonWindows.HelperCode.WindowBase
	{
		private DirectionalDepressionsData _data =>
			this.DataContext as DirectionalDepressionsData;

		private DirectionalDepressionsEditor _editor =>
			this._data.Editor as DirectionalDepressionsEditor;

		public WindowDirectionalDepressions()
		{
			this.InitializeComponent();

			this.Loaded += this.onLoaded;
			this.Closing += this.onClosing;
			this.Closed += this.onClosed;
		}

		private void onClosing( object sender, CancelEventArgs args )
		{
			this._editor.OnClosing();
		}

		private void onClose( object sender, RoutedEventArgs args )
		{
			// stop any calculation
			this._editor.OnClosing();

			if( this._data.OutputSurfaceLayer )
			{
				var result = this._data.ResultRasterStore;

				if( result != null )
				{
					// The grid, UTM zone, null value and bitmap come from the result; pixel size
					// comes from the cell width and the origin from the envelope's X and Y.
					ElevationLayerVariables layer = new ElevationLayerVariables()
					{
						DisplayName = "Directional Depressions",
						SurfaceType = SurfaceType.Error,
						DataUnits = "METERS",
						SourceColorTableList = result.ColorTableList,
						SourceContinuousColorTable = result.ContinuousColorTable,
						GridLayer = new SerializableGridLayer()
						{
							Grid = result.GetGrid(),
							UtmNS = result.UTMNS,
							UtmZone = result.UTMZone,
							PixelSize = result.CellWidth,
							Origin = new Point( result.Envelope.X, result.Envelope.Y ),
							NullValue = result.NullValue
						},
						ElevationBitmap = this._data.ResultBitmap
					};

					var commandArgs = Tuple.Create( layer, ( ElevationLayerVariables )null, 0, true, ( SerializableGridLayer )null );

					LayerAddDesignElevation.Execute( commandArgs, this._editor.MapControl );
				}
			}

			// Closing raises the Closing event, so OnClosing runs once more, and then Closed
			// removes the temporary raster.
			base.Close();
		}

		private void onLoaded( object sender, EventArgs args )
		{
			this._editor.Update();
		}

		private void onClosed( object sender, EventArgs args )
		{
			this._editor.Clear();
		}

		private void onApply( object sender, RoutedEventArgs args )
		{
			this._editor.Update();
		}

		private void mouseRotationStoppedEvent( object sender, EventArgs e )
		{
		}
	}
}
