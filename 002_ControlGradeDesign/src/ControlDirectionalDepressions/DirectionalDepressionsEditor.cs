/*
 * Builds a temporary raster showing how elevations deviate from planes fitted in strips along a
 * chosen slope direction. UpdateAsync first prepares, on a worker thread, a source grid from the
 * active real surfaces, combined when there are several, and smooths it a set number of times.
 * calculateAsync then fits the strips, turns the fit into an error-from-plane map, filters it
 * around zero and draws it. The source layer and smoothed grid are cached across updates until the
 * surfaces change or the smoothing step count changes. A volatile closing flag, set by the window,
 * keeps results from being published once the window starts closing.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

using CommonLib;
using CommonLib.HelperCode;

using ControlGradeDesign.HelperCode;

using ControlLayerManagement.Models;

using MapLib;

using Mapper;

using SurfaceLib.HelperCode;

namespace ControlDirectionalDepressions
{
	public class DirectionalDepressionsEditor : ControlOverlays.OverlayEditor
	{
		public const string SLOPE_LAYER_NAME = "Directional Depressions Layer (Temporary)";

		/// <summary>
		/// Volatile because OnClosing sets it on the UI thread while calculations check it after
		/// background work.
		/// </summary>
		private volatile bool _isClosing;

		private RasterStore _sourceRasterStore;
		private ElevationLayerVariables _sourceLayer;
		private double[,] _sourceGrid;
		/// <summary>
		/// Null means the preprocessing must be redone; non-null lets UpdateAsync go straight to
		/// the strip fit.
		/// </summary>
		private double[,] _smoothedSourceGrid;

		public DirectionalDepressionsEditor( MapControl mapper, DirectionalDepressionsData layer )
			: base( mapper, layer )
		{
			// empty
		}

		/// <summary>
		/// The generated surface that had fluff removed.
		/// </summary>
		public RasterStore ResultRasterStore =>
			( ( DirectionalDepressionsData )Layer ).ResultRasterStore;

		public async Task UpdateAsync()
		{
			// Each run clears the flag, so a run started after OnClosing can publish results
			// again.
			this._isClosing = false;

			var data = Layer as DirectionalDepressionsData;
			// Removes the previous raster from the map before the new result is ready.
			this.Clear();

			// Zero these out so we don't display or save the previous image while we 
			// are recalculating. That may take forever and is confusing to the user.

			data.ResultRasterStore = null;
			data.ResultBitmap = null;

			try
			{
				using( data.BusyStatus.Start( "Preprocessing elevations" ) )
				{
					var token = data.BusyStatus.CancellationToken;

					// With a cached smoothed grid the surface combining and smoothing are skipped.
					if( this._smoothedSourceGrid != null )
						await this.calculateAsync( token );
					else
					{
						await Task.Run( () =>
						{
							// With no active surfaces _sourceLayer keeps its old value; after
							// Update(true) that is null and the run stops.
							var list = data.GetActiveRealSurfaces();

							if( list.Count > 1 )
								this._sourceLayer = ElevationLayerVariables.CombineSurfaces( list );
							else if( list.Count == 1 )
								this._sourceLayer = list[ 0 ];

							if( this._sourceLayer == null )
								return;

							this._sourceRasterStore = this._sourceLayer.GridLayer.ToRasterStore();
							this._sourceGrid = this._sourceLayer.GridLayer.Grid;

							var result = this._sourceGrid;

							// The passes chain, so with 3 steps the grid is smoothed three times,
							// each pass reading the previous output.
							if( data.PreprocessingSmoothingSteps > 0 )
							{
								data.BusyStatus.BusyIndicatorText = "Smoothing elevations";

								for( int i = 0; i < data.PreprocessingSmoothingSteps; i++ )
									result = ElevationLayerVariables.Smooth( result, this._sourceLayer.GridLayer.NullValue, token );
							}

							// With zero steps this is the same array as _sourceGrid.
							this._smoothedSourceGrid = result;
						} );

						// The strip fit is skipped if the window began closing during
						// preprocessing or no source surface was found.
						if( !this._isClosing && this._sourceLayer != null )
							await this.calculateAsync( token );
					}
				}
			}
			catch( OperationCanceledException )
			{
				// empty
			}
		}

		private async Task calculateAsync( System.Threading.CancellationToken cancellationToken )
		{
			var data = Layer as DirectionalDepressionsData;
			data.BusyStatus.BusyIndicatorText = "Calculating depressions";

			var nullValue = this._sourceLayer.GridLayer.NullValue;

			// Internally, the code uses normal cartaesian directions (-180 to 180 degrees, with 0 being east, and negative being southern slopes),
			// and the control uses compass bearings (0 being north, increasing clockwise)

			var actualSlopeDirection = ( data.SlopeDirection - 180.0 );

			// The control value is shifted by 180 and wrapped into 0 to 360: 90 becomes -90 and
			// then 270, 270 becomes 90, and 0 becomes 180.
			if( actualSlopeDirection < 0.0 )
				actualSlopeDirection += 360.0;

			var incomplete = false;
			var result = await Task.Run( () =>
			{
				// The fit runs off the UI thread on the smoothed grid, with the source layer's
				// envelope and pixel size, the Stepped method and the busy status token.
				return ElevationGridToDirectionalStripsOfBestFit.CreateDirectionalStripsOfBestFit(
					this._smoothedSourceGrid,
					this._sourceLayer.GridLayer.Envelope,
					nullValue,
					this._sourceLayer.GridLayer.PixelSize,
					actualSlopeDirection,
					data.PlaneStripWidth,
					DirectionalBestFitMethods.Stepped,
					out incomplete,
					out _,
					double.NaN,
					-99.9,
					0.0,
					20.0,
					true,
					false,
					1.0,
					default( LockableEnum ),
					default( LockableEnum ),
					null,
					cancellationToken );
			} );

			// The busy indicator is hidden here, before the busy scope in UpdateAsync ends.
			data.BusyStatus.ShowBusyIndicator = false;

			// Results finished after OnClosing are discarded, so nothing is drawn or stored.
			if( this._isClosing )
				return;

			// An incomplete fit is only reported to telemetry; the result is still used.
			if( incomplete )
				Telemetry.TrackException( new NotImplementedException( "Directional depressions does not have any logic for limiting elevations around its Multi-Fit call. Bad developer - you ignored my comments." ) );

			var grid = result.DirectionalStripsOfBestFitGrid;

			// Without a grid nothing is drawn, and ResultRasterStore stays null from the reset at
			// the start of UpdateAsync.
			if( grid == null )
				return;

			// Gives the fitted grid the source layer's georeference so it lines up with the source
			// raster in the comparison below.
			var rasterStoreSurface = new RasterStoreFast( RasterDataTypes.Float, "FilledDirectionalDepressionsLayer" )
			{
				Envelope = this._sourceLayer.GridLayer.Envelope,
				UTMNS = this._sourceLayer.GridLayer.UtmNS,
				UTMZone = this._sourceLayer.GridLayer.UtmZone,
				ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable(),
				NullValue = nullValue,
				Grid = grid
			};

			var temp = ElevationLayerVariables.CreateErrorFromPlaneMap( rasterStoreSurface, this._sourceRasterStore, data.CalculateAbovePlaneAsPositive, "DirectionalDepressionsLayer" );
			var outputGrid = temp.GetGrid();
			// Which side of zero is replaced depends on CalculateAbovePlaneAsPositive.
			outputGrid = data.CalculateAbovePlaneAsPositive ?
				outputGrid.ReplaceIfValueGreaterOrEqualTo( 0.0, 0.0, nullValue ) :
				outputGrid.ReplaceIfValueLessOrEqualTo( 0.0, 0.0, nullValue );
			temp.SetGrid( outputGrid );

			temp.ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable();
			data.ResultRasterStore = temp;

			data.ResultBitmap = temp.CreateBitmapUsingContinuousColors( true );

			this.MapControl.AddRasterData( SLOPE_LAYER_NAME, data.ResultRasterStore.Envelope, data.ResultBitmap );
			// Opacity is a percentage; 75 becomes 0.75.
			this.MapControl.SetLayerOpacity( SLOPE_LAYER_NAME, data.Opacity / 100.0 );
		}

		public override void Update()
		{
			// Starts UpdateAsync without awaiting it, so this returns before the calculation
			// finishes.
			this.UpdateAsync();
		}

		public void Update( bool surfacesChanged )
		{
			if( this._isClosing )
				return;

			// Dropping both caches makes the next run recombine the surfaces and smooth again.
			if( surfacesChanged )
			{
				this._sourceLayer = null;
				this._smoothedSourceGrid = null;
			}

			this.Update();
		}

		public override void Clear()
		{
			this.MapControl.DeleteRasterLayer( SLOPE_LAYER_NAME );
		}

		/// <summary>
		/// A smoothing change clears only the smoothed grid, keeping the source layer; opacity is
		/// applied to the drawn raster without recalculating.
		/// </summary>
		protected override void OnLayerPropertyChanged( object sender, System.ComponentModel.PropertyChangedEventArgs args )
		{
			var data = Layer as DirectionalDepressionsData;
			base.OnLayerPropertyChanged( sender, args );
			switch( args.PropertyName )
			{
			case "PreprocessingSmoothingSteps":
				this._smoothedSourceGrid = null;
				break;

			case "Opacity":
				this.MapControl.SetLayerOpacity( SLOPE_LAYER_NAME, data.Opacity / 100.0 );
				break;
			}
		}

		public override Window CreateControlWindow()
		{
			return new WindowDirectionalDepressions()
			{
				DataContext = this.Layer,
				Owner = this.ParentWindow
			};
		}

		/// <summary>
		/// The control window calls this when it closes to tell us not to do any results.
		/// </summary>
		public void OnClosing()
		{
			// Setting the flag before cancelling means any calculation that returns after this
			// discards its result.
			this._isClosing = true;
			this.Layer.BusyStatus.IsCancelled = true;
			this.Layer.BusyStatus.ShowBusyIndicator = false;
		}
	}
}
