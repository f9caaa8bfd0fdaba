/*
 * Map editor for the design surface statistics layer. On each mouse move it repeats the lookups
 * the layer's calculation depends on: top design surface, enclosing boundary, region and region
 * part. It then switches the cursor to show whether a click there can give statistics. The
 * cursor-location fields are written by the mouse-move handler and read by the mouse-down handler,
 * so a click is judged by the last move before it. A valid click writes the point into the layer's
 * Location, which triggers the layer's recalculation. If the click was invalid or the result is
 * null, the user is told to click a valid design surface.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using ControlLayerManagement.Models;

using CommonLib.HelperCode;

using MapLib;

using Mapper;
using ControlGradeDesign.HelperCode;

namespace ControlDesignSurfaceStats
{
	public class DesignSurfaceStatsEditor : ControlOverlays.OverlayEditor
	{
		/// <summary>
		/// Initialize a DesignSurfaceStatsEditor with a specific mapper and layer.
		/// </summary>
		public DesignSurfaceStatsEditor( MapControl mapper, DesignSurfaceStatistics layer )
			: base( mapper, layer )
		{
			// empty
		}

		public override ControlGradeDesign.HelperCode.MappingCursorType CreateCursor
		{
			get { return MappingCursorType.PickPoint; }
		}

		public override ControlGradeDesign.HelperCode.MappingCursorType EditCursor
		{
			get { return MappingCursorType.PickPoint; }
		}

		private ElevationLayerVariables _cursorLocationDesignSurface;
		private BoundaryLayerVariables _cursorLocationBoundary;
		private RegionLayerVariables _cursorLocationRegion;
		private RegionPolygon _cursorLocationRegionPart;
		private bool _cursorLocationIsValid = false;

		protected override void MapControl_MouseMoveEvent( object sender, MapControl.OnMouseMoveEventArgs e )
		{
			var layer = this.Layer as DesignSurfaceStatistics;
			var location = e.location_Real;
			// Reset first so that any failed lookup below leaves the location invalid.
			this._cursorLocationIsValid = false;

			// find out if we are over a region/boundary and if we also have a valid design surface ("Plan")

			IEnumerable<ElevationLayerVariables> surfaceInfos = layer.ProjVars.ElevationLayers.Cast<ElevationLayerVariables>();
			_cursorLocationDesignSurface = ElevationLayerVariables.FindTopSurface( location, surfaceInfos, true );

			// When the top surface is missing or not a design surface, the boundary and region
			// fields keep stale values, but validity stays false so they are not acted on.
			if( this._cursorLocationDesignSurface == null || this._cursorLocationDesignSurface.SurfaceType != SurfaceType.Design )
			{
				this._cursorLocationDesignSurface = null;
			}
			else
			{
				IEnumerable<BoundaryLayerVariables> boundaryInfos = layer.ProjVars.BoundaryLayers.Cast<BoundaryLayerVariables>();
				this._cursorLocationBoundary = BoundaryLayerVariables.FindEnclosingBoundary( location, boundaryInfos, true );

				IEnumerable<RegionLayerVariables> regionInfos = layer.ProjVars.RegionLayers.Cast<RegionLayerVariables>();
				this._cursorLocationRegion = RegionLayerVariables.FindEnclosingRegion( location, regionInfos, true, out this._cursorLocationRegionPart );

				// These checks are stricter than the layer's own: Region and RegionPart also
				// demand an enclosing boundary. For example, in Region mode a point inside a
				// region but outside every boundary shows the NoCross cursor.
				switch( layer.SurfaceStatisticsExtent )
				{
				case SurfaceStatisticsExtentType.Boundary:
					this._cursorLocationIsValid = this._cursorLocationBoundary != null;
					break;

				case SurfaceStatisticsExtentType.Region:
					this._cursorLocationIsValid = this._cursorLocationBoundary != null && this._cursorLocationRegion != null;
					break;

				case SurfaceStatisticsExtentType.RegionPart:
					var rp = this._cursorLocationRegionPart;
					this._cursorLocationIsValid = this._cursorLocationBoundary != null && this._cursorLocationRegion != null && rp != null;
					break;
				}
			}

			this.updateCursor( this._cursorLocationIsValid );
		}

		/// <summary>
		/// Update the cursor for the current location
		/// </summary>
		/// <param name="canCalc">Indicates whether or not a statistics calculation can can calculated at the current location.</param>
		private void updateCursor( bool canCalc )
		{
			// SlopeCross marks a point where statistics can be calculated, NoCross one where they
			// cannot.
			MappingCursorType cursor = MappingCursorType.NoCross;
			if( canCalc )
				cursor = MappingCursorType.SlopeCross;

			// Assigning only on change avoids resetting the cursor on every mouse move.
			if( MapControl.TypeOfCursor != cursor )
				MapControl.TypeOfCursor = cursor;
		}

		protected override void MapControl_MouseDownEvent( object sender, MapControl.OnMouseUpOrDownEventArgs e )
		{
			Point location = e.location_Real;
			processMouseDown( location );
		}

		private void processMouseDown( Point geoLocation )
		{
			DesignSurfaceStatistics surfaceStatsLayer = null;

			// Because the Location setter skips unchanged points, clicking the same valid point
			// twice does not recalculate, and the earlier Statistics decide whether the message
			// appears.
			if( this._cursorLocationIsValid )
			{
				surfaceStatsLayer = Layer as DesignSurfaceStatistics;
				surfaceStatsLayer.Location = geoLocation;
			}

			// Shows the message when the cursor was invalid, which leaves surfaceStatsLayer null,
			// or when the layer's calculation left Statistics null.
			if( surfaceStatsLayer == null || surfaceStatsLayer.Statistics == null )
				MessageBox.Show( "You must click on a valid design surface!", "Ruh-Roh!", MessageBoxButton.OK, MessageBoxImage.Hand );
		}

		/// <summary>
		/// Updates the overlay editor appearance to the new Layer settings
		/// </summary>
		public override void Update()
		{
			// nothing to show on the map editor
		}

		public override void Clear()
		{
			this.MapControl.DeleteInteractiveVectorLayer( this.MapperLayerNameShapes );
		}

		protected override void OnLayerPropertyChanged( object sender, System.ComponentModel.PropertyChangedEventArgs args )
		{
			base.OnLayerPropertyChanged( sender, args );
		}

		public override Window CreateControlWindow()
		{
			// The window binds straight to the layer, so its edits go to the same object this
			// editor reads.
			return new WindowDesignSurfaceStats()
			{
				DataContext = this.Layer,
				Owner = ParentWindow
			};
		}
	}
}
