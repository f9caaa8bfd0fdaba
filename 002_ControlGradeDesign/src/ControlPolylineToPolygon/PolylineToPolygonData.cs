/*
 * Holds the settings and result for turning polylines into polygons, and raises change
 * notifications that the editor listens to in order to rerun its computation. The constructor
 * restores the [Cache] properties from the cache, then passes their names to InitializeProperties.
 * The window writes these values back to the cache once it has closed. Most setters raise a
 * notification only on an actual change, while the result, UtmZone and UtmNs setters always raise
 * one. MapperId is built from a fixed prefix and Id on first read.
 */
using System.Xml.Serialization;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlOverlays.Models;
using GradeDesignProjectVariables;
using ScriptableActions;

#nullable enable

namespace ControlPolylineToPolygon
{
	/// <summary>
	/// Local storage class for PolylineToPolygon data
	/// </summary>
	public class PolylineToPolygonData : LayerVariables, ICacheable
	{
		public const string MAPPER_ID_PREFIX = "PolylineToPolygonOverlay";

		/// <summary>
		/// Full polygon width. The editor offsets by half on each side, so 10 gives 5 on each side
		/// of the line.
		/// </summary>
		private double                         _polygonWidth       = 10;
		private GradeDesignProjectVariables.ProjectVariables? _projVars;
		private LayerVariables?                  _sourceLayer;
		private bool                           _polygonTruncateEnds;
		/// <summary>
		/// True by default. In that case the editor uses the source polylines as polygon outlines
		/// directly, without offsetting them.
		/// </summary>
		private bool                           _isCloseLine = true;
		private ElevationLayerVariables?       _selectedSurface;
		private PolygonOverlay?                _resultPolygonOverlay;

		// https://en.wikipedia.org/wiki/Universal_Transverse_Mercator_coordinate_system
		private int _utmZone;
		private string? _mapperId;

		// https://gisgeography.com/latitude-longitude-coordinates/
		private string? _utmZoneNs = "S";

		public PolylineToPolygonData()
		{
			CacheUtil.RestoreFromCache(this);
			// Cached values are restored before InitializeProperties is given the names of the
			// same three properties.
			OverlayEditor.InitializeProperties(this, new[] {nameof(PolygonWidth), nameof(PolygonTruncateEnds), nameof(IsCloseLine)});
		}

		public ProjectVariables? ProjVars
		{
			get => _projVars;
			set
			{
				if (_projVars != value)
				{
					_projVars = value;
					OnPropertyChanged(nameof(ProjVars));
				}
			}
		}

		public LayerVariables? SourceLayer
		{
			get => _sourceLayer;
			set
			{
				if (_sourceLayer != value)
				{
					_sourceLayer = value;
					OnPropertyChanged(nameof(SourceLayer));
				}
			}
		}

		/// <summary>
		/// This may be null if the source layer is not a polyline layer
		/// </summary>
		public PolylineOverlay? SourcePolyline => _sourceLayer as PolylineOverlay;

		/// <summary>
		/// [Cache] marks the properties that CacheUtil stores on close and restores in the
		/// constructor.
		/// </summary>
		[Cache]
		public double PolygonWidth
		{
			get => _polygonWidth;
			set
			{
				if (_polygonWidth != value)
				{
					_polygonWidth = value;
					OnPropertyChanged(nameof(PolygonWidth));
				}
			}
		}

		[Cache]
		public bool PolygonTruncateEnds
		{
			get => _polygonTruncateEnds;
			set
			{
				if (_polygonTruncateEnds != value)
				{
					_polygonTruncateEnds = value;
					OnPropertyChanged(nameof(PolygonTruncateEnds));
				}
			}
		}

		[Cache]
		public bool IsCloseLine
		{
			get => _isCloseLine;
			set
			{
				if (_isCloseLine != value)
				{
					_isCloseLine = value;
					OnPropertyChanged(nameof(IsCloseLine));
				}
			}
		}

		public ElevationLayerVariables? SelectedSurface
		{
			get => _selectedSurface;
			set
			{
				if (_selectedSurface != value)
				{
					_selectedSurface = value;
					OnPropertyChanged(nameof(SelectedSurface));
				}
			}
		}

		/// <summary>
		/// Result polygon overlay
		/// </summary>
		public PolygonOverlay? ResultPolygonOverlay
		{
			// The setter always raises a notification, even when the same value is assigned again.
			get => _resultPolygonOverlay;
			set
			{
				_resultPolygonOverlay = value;
				OnPropertyChanged(nameof(ResultPolygonOverlay));
			}
		}

		/// <summary>
		/// UTM zone number, like 16
		/// </summary>
		public int UtmZone
		{
			get => _utmZone;
			set
			{
				_utmZone = value;
				OnPropertyChanged(nameof(UtmZone));
			}
		}

		/// <summary>
		/// UTM North or South "N","S"
		/// </summary>
		public string? UtmNs
		{
			get => _utmZoneNs;
			set
			{
				_utmZoneNs = value;
				OnPropertyChanged(nameof(UtmNs));
			}
		}

		[XmlIgnore]
		public override string? MapperId
		{
			// The value is built once and then kept. For an Id of 7 it is
			// "PolylineToPolygonOverlay7", and it stays that way until the setter assigns another
			// value.
			get => _mapperId ??= MAPPER_ID_PREFIX + Id;
			set => _mapperId = value;
		}

		protected override System.Windows.Media.Imaging.BitmapSource CreateThumbview(int width, int height)
		{
			return null!;
		}
	}
}
