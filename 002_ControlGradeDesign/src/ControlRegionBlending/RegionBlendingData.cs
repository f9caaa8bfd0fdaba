/*
 * Holds the settings of a region-blending overlay layer: the maximum slope, the blend distance,
 * and whether every part of a clicked region is blended. It also holds the project variables and
 * the surface the editor works on. Setters raise change notification only when the value differs,
 * so bound controls update. CanApply and MapperId are left out of XML serialization.
 */
using ControlLayerManagement.Models;
using ControlOverlays;
using GradeDesignProjectVariables;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlRegionBlending
{
	public class RegionBlendingData : LayerVariables
	{
		public const string MAPPER_ID_PREFIX = "RegionBlendingOverlay";

		private double _maxSlope = 3;
		private double _blendDistance = 20;
		private ProjectVariables _projVars;
		private bool _blendAllRegionParts;
		private bool _canApply;
		private string _mapperId;
		/// <summary>
		/// Set by the editor to the original surface last clicked. As an internal field it raises
		/// no change notification, and XmlSerializer skips it.
		/// </summary>
		internal ElevationLayerVariables StartingSurface;

		public RegionBlendingData()
		{
			OverlayEditor.InitializeProperties(this, "RegionBlending");
		}

		public ProjectVariables ProjVars
		{
			get => _projVars;
			set
			{
				if (_projVars != value)
				{
					_projVars = value;
					OnPropertyChanged();
				}
			}
		}

		public double MaxSlope
		{
			get => _maxSlope;
			set => setValue(ref _maxSlope, value);
		}
		public double BlendDistance
		{
			get => _blendDistance;
			set => setValue(ref _blendDistance, value);
		}		
		
		public bool BlendAllRegionParts
		{
			get => _blendAllRegionParts;
			set => setValue(ref _blendAllRegionParts, value);
		}

		[XmlIgnore]
		public bool CanApply
		{
			get => _canApply;
			set
			{
				if (_canApply != value)
				{
					_canApply = value;
					OnPropertyChanged();
				}
			}
		}

		[XmlIgnore]
		public override string MapperId
		{
			get
			{
				// Built on first read from the prefix and Id, then cached, so a later change of Id
				// does not change it unless the setter replaces it.
				if (_mapperId == null)
				{
					_mapperId = MAPPER_ID_PREFIX + Id;
				}

				return _mapperId;
			}

			set
			{
				_mapperId = value;
			}
		}

		protected override BitmapSource CreateThumbview(int width, int height)
		{
			return null;
		}
	}
}
