using System.Collections.Generic;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlOverlays.Models;
using GradeDesignProjectVariables;
using ScriptableActions;
using Ookii.Dialogs.Wpf;

#nullable enable

namespace ControlPolylineToMarkers
{
	/// <summary>
	/// Local storage class for PolylineToMarkers data
	/// </summary>
	public class PolylineToMarkersData : LayerVariables
	{
		/// <summary>
		/// Marker data and polygon data use different prefixes, so their mapper ids differ even
		/// when the layer Id is the same.
		/// </summary>
		public const string MAPPER_ID_PREFIX = "PolylineToMarkersOverlay";

		private GradeDesignProjectVariables.ProjectVariables? _projVars;
		private LayerVariables? _sourceLayer;
		/// <summary>
		/// Defaults: markers every 0.1 of elevation in vertical mode, every 100 along the line in
		/// horizontal mode.
		/// </summary>
		private double _markerVerticalSpacing = 0.1;
		private double _markerHorizontalSpacing = 100;
		private OrientationTypes _spacingType = OrientationTypes.Vertical;
		private MarkerLabelTypes _labelType = MarkerLabelTypes.Count;
		private bool _reverseStartEnd;
		private List<ElevationLayerVariables>? _selectedSurfaces;
		private PointOverlay? _resultPointOverlay;
		private bool _showNoMarkWarningMessage;

		// https://en.wikipedia.org/wiki/Universal_Transverse_Mercator_coordinate_system
		private int _utmZone;
		private string? _mapperId;

		// https://gisgeography.com/latitude-longitude-coordinates/
		private string? _utmZoneNs = "S";

		public PolylineToMarkersData()
		{
			// Only "PolygonWidth" is passed here, though this class has no property of that name.
			OverlayEditor.InitializeProperties(this, new[] {"PolygonWidth"});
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
				// Compared by reference, so assigning an equal but distinct layer still raises the
				// change.
				if (!ReferenceEquals(_sourceLayer, value))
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
		/// Vertical spacing of markers
		/// </summary>
		public double MarkerVerticalSpacing
		{
			get => _markerVerticalSpacing;
			set
			{
				if (_markerVerticalSpacing != value)
				{
					_markerVerticalSpacing = value;
					OnPropertyChanged(nameof(MarkerVerticalSpacing));
				}
			}
		}

		/// <summary>
		/// Horizontal spacing of markers
		/// </summary>
		public double MarkerHorizontalSpacing
		{
			get => _markerHorizontalSpacing;
			set
			{
				if (_markerHorizontalSpacing != value)
				{
					_markerHorizontalSpacing = value;
					OnPropertyChanged(nameof(MarkerHorizontalSpacing));
				}
			}
		}

		/// <summary>
		/// Are markers horizontally or vertically spaced
		/// </summary>
		public OrientationTypes SpacingType
		{
			get => _spacingType;
			set
			{
				if (_spacingType != value)
				{
					_spacingType = value;
					OnPropertyChanged(nameof(SpacingType));
				}
			}
		}

		/// <summary>
		/// What type of labels should markers have. Elevation or Count
		/// </summary>
		public MarkerLabelTypes LabelType
		{
			get => _labelType;
			set
			{
				if (_labelType != value)
				{
					_labelType = value;
					OnPropertyChanged(nameof(LabelType));
				}
			}
		}

		/// <summary>
		/// Are markers calculated and labeled from start to end or from end to start
		/// </summary>
		public bool ReverseStartEnd
		{
			get => _reverseStartEnd;
			set
			{
				// Raises a change on every set, even to the same value, so the editor recalculates
				// each time.
				_reverseStartEnd = value;
				OnPropertyChanged(nameof(ReverseStartEnd));
			}
		}

		/// <summary>
		/// Surface files to use for calculations
		/// </summary>
		public List<ElevationLayerVariables>? SelectedSurfaces
		{
			get => _selectedSurfaces;
			set
			{
				if (_selectedSurfaces != value)
				{
					_selectedSurfaces = value;
					OnPropertyChanged(nameof(SelectedSurfaces));
				}
			}
		}

		/// <summary>
		/// Null or result marker overlay
		/// </summary>
		public PointOverlay? ResultPointOverlay
		{
			get => _resultPointOverlay;
			set
			{
				// Raises on every set; the editor sets this to null at the start of each update.
				_resultPointOverlay = value;
				OnPropertyChanged(nameof(ResultPointOverlay));
			}
		}

		/// <summary>
		/// A runtime flag for the window only, so it is kept out of the saved XML.
		/// </summary>
		[XmlIgnore]
		public bool ShowNoMarkWarningMessage
		{
			get => _showNoMarkWarningMessage;
			set
			{
				_showNoMarkWarningMessage = value;
				OnPropertyChanged(nameof(ShowNoMarkWarningMessage));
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
			// Built on first read from the prefix and Id, then kept; a value assigned later
			// replaces it.
			get => _mapperId ??= MAPPER_ID_PREFIX + Id;
			set => _mapperId = value;
		}

		protected override System.Windows.Media.Imaging.BitmapSource CreateThumbview(int width, int height)
		{
			// Returns no thumbnail even though the return type is non-nullable.
			return null!;
		}
	}
}
