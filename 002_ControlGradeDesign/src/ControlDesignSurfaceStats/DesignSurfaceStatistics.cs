/*
 * Holds a picked map point and, when the point, the extent mode or the project variables change,
 * rebuilds a text report of cut/fill statistics for the design surface under that point. The
 * rebuild finds the top elevation layer at the point and requires it to be a design surface. It
 * then picks an enclosing boundary, region or region part according to the extent mode, clips the
 * design surface to it and takes its difference against the active original surfaces. Two
 * statistics summaries are joined into Statistics, which is set to null when the surface, extent
 * or difference lookup finds nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GradeDesignProjectVariables;
using ControlLayerManagement.Models;
using MapLib;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ControlDesignSurfaceStats
{
	public class DesignSurfaceStatistics : LayerVariables
	{
		public const string MAPPER_ID_PREFIX = "DesignSurfaceStats";

		public const double SLOPE_KERNEL_SIZE = 10.0; // size in meters for calculating slope

		private Point _location;
		public Point Location
		{
			get { return _location; }
			set
			{
				// Recalculation runs only when the point actually changes, so assigning the same
				// point again leaves Statistics as it was.
				if( _location != value )
				{
					// The field must be set before recalculating because the calculation reads
					// Location.
					this._location = value;
					OnPropertyChanged( "Location" );
					this.calculateDesignSurfaceStatistics();
				}
			}
		}

		private SurfaceStatisticsExtentType _surfaceStatisticsExtent = SurfaceStatisticsExtentType.RegionPart;

		/// <summary>
		/// Determines how the statistics are computed (editable by statistics window).
		/// </summary>
		public SurfaceStatisticsExtentType SurfaceStatisticsExtent
		{
			get { return this._surfaceStatisticsExtent; }
			set
			{
				if( this._surfaceStatisticsExtent == value )
					return;

				this._surfaceStatisticsExtent = value;
				OnPropertyChanged( "SurfaceStatisticsExtent" );
				this.calculateDesignSurfaceStatistics();
			}
		}

		// statistics from the query (don't persist)
		private string _designSurfaceStatistics;
		[XmlIgnore]
		public string Statistics
		{
			get { return _designSurfaceStatistics; }
			set
			{
				if( _designSurfaceStatistics != value )
				{
					_designSurfaceStatistics = value;
					OnPropertyChanged( "Statistics" );
				}
			}
		}

		private double _compactionRatio = 1.0;
		/// <summary>
		/// Property for compaction ratio when calculating the cut/fill statistics.
		/// </summary>
		[XmlIgnore]
		public double CompactionRatio
		{
			get { return this._compactionRatio; }
			set
			{
				// Unlike the other setters this does not recalculate; a new ratio takes effect
				// only at the next recalculation caused by Location, SurfaceStatisticsExtent or
				// ProjVars.
				setValue( ref this._compactionRatio, value, "CompactionRatio" );
			}
		}

		private ProjectVariables _projVars;
		[XmlIgnore]
		public ProjectVariables ProjVars
		{
			get { return _projVars; }
			set
			{
				if( _projVars != value )
				{
					_projVars = value;
					OnPropertyChanged( "ProjVars" );
					this.calculateDesignSurfaceStatistics();
				}
			}
		}

		private string _mapperId;
		public override string MapperId
		{
			get
			{
				// Lazily falls back to the prefix, so an instance whose id was never set, or was
				// set to null, reports "DesignSurfaceStats".
				if( _mapperId == null )
					_mapperId = MAPPER_ID_PREFIX;
				return _mapperId;
			}
			set
			{
				_mapperId = value;
			}
		}

		protected override BitmapSource CreateThumbview( int width, int height )
		{
			// no thumbnail bitmap for this one
			return null;
		}

		/// <summary>
		/// Each early exit either clears Statistics or leaves the previous report in place, and
		/// each successful pass overwrites it.
		/// </summary>
		private void calculateDesignSurfaceStatistics()
		{
			var location = this.Location;

			// A zero X or Y counts as no point picked; this exit and the ProjVars one return
			// without clearing Statistics, so an earlier report survives.
			if( location.X == 0 || location.Y == 0 )
				return;

			if( ProjVars == null )
				return;

			IEnumerable<ElevationLayerVariables> surfaceInfos = ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().ToList();
			var designSurface = ElevationLayerVariables.FindTopSurface( location, surfaceInfos, true );

			// A top surface that is not a design surface yields no report, and Statistics is
			// cleared.
			if( designSurface == null || designSurface.SurfaceType != SurfaceType.Design )
			{
				this.Statistics = null;
				return;
			}

			LayerVariables designExtent = null;
			RegionPolygon regionPart = null;
			// Region and RegionPart share one lookup; Region drops the found part, so the clip
			// uses the whole region, while RegionPart keeps it.
			switch( this.SurfaceStatisticsExtent )
			{
			case SurfaceStatisticsExtentType.Boundary:
				{
					var boundaryInfos = ProjVars.BoundaryLayers.Cast<BoundaryLayerVariables>().ToList();
					designExtent = BoundaryLayerVariables.FindEnclosingBoundary( location, boundaryInfos, true );
				}
				break;

			case SurfaceStatisticsExtentType.Region:
			case SurfaceStatisticsExtentType.RegionPart:
				{
					var regionInfos = ProjVars.RegionLayers.Cast<RegionLayerVariables>().ToList();
					designExtent = RegionLayerVariables.FindEnclosingRegion( location, regionInfos, true, out regionPart );

					if( this.SurfaceStatisticsExtent == SurfaceStatisticsExtentType.Region )
						regionPart = null;
				}
				break;
			}

			// Also reached for any extent value not handled by the switch, since designExtent then
			// stays null.
			if( designExtent == null )
			{
				this.Statistics = null;
				return;
			}

			// regionPart is non-null only in RegionPart mode, so it narrows the clip to that part
			// of the region.
			var clippedDesignSurface = designSurface.ClipToBoundary( designExtent, regionPart, false );

			// get the undisturbed layers
			var nonDesignSurfaces = new List<ElevationLayerVariables>();
			// Only active Original surfaces form the base; design and other surface types are left
			// out of the subtraction.
			foreach( ElevationLayerVariables layer in ProjVars.ElevationLayers )
				if( layer.IsActive && layer.SurfaceType == SurfaceType.Original )
					nonDesignSurfaces.Add( layer );

			// Subtract the original layers from the design surface
			SerializableGridLayer cutFillGridLayer;
			// The clipped design surface is the only layer on the first side of the difference;
			// the out grid is kept for the second summary.
			var cutFillLayer = ElevationLayerVariables.CreateDifferenceLayer( new List<ElevationLayerVariables>() { clippedDesignSurface }, nonDesignSurfaces, out cutFillGridLayer );

			if( cutFillLayer == null )
			{
				this.Statistics = null;
				return;
			}
			var design_cutfillDif = ElevationLayerVariables.CalculateCutFillStats( cutFillLayer.GridLayer, CompactionRatio, null );

			// Subtract the moving rock layers from the design surface
			var designMovingRock_Difference = ElevationLayerVariables.CalculateNewSurfaceDifferencesStats( cutFillGridLayer, clippedDesignSurface.GridLayer );

			// Each summary goes on its own line, cut/fill first.
			StringBuilder sb = new StringBuilder();
			sb.AppendLine( design_cutfillDif );
			sb.AppendLine( designMovingRock_Difference );

			this.Statistics = sb.ToString();
		}
	}
}
