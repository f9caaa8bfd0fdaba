/*
 * Holds the settings and results of a directional-slope overlay, including its result raster,
 * bitmap and UTM zone. Setters raise PropertyChanged by hand. ProjVars,
 * PreprocessingSmoothingSteps, SlopeDirection and BackSlopesNegative notify only on a change,
 * while the remaining setters notify on every assignment. Unlike AccumulatedFlowData, it carries
 * no Cache attributes and does not implement ICacheable. Its MapperId is built lazily from its own
 * prefix and Id.
 */
using System.Linq;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Windows.Media.Imaging;

using Mapper;

using ControlLayerManagement.Models;

using ControlOverlays;

using CommonLib.HelperCode;
using CommonLib.Models;

using GradeDesignProjectVariables;
using MapLib;
using SurfaceLib;

namespace ControlDirectionalSlope
{
    public class DirectionalSlopeData : LayerVariables, IHasUtmZoneUtmNs
    {
        public const string MAPPER_ID_PREFIX = "DirectionalSlopeOverlay";

        private ProjectVariables _projVars;
        private int _preprocessingSmoothingSteps;
        private double _direction;
        private bool _backSlopesNegative;
        private bool _outputSurfaceLayer = true;

        private RasterStore _resultRasterStore;
        private WriteableBitmap _resultBitmap;
        private int _utmZone;
        private string _utmZoneNs = "S";
        private string _mapperId;

        public DirectionalSlopeData()
        {
            // The names passed must match the property names here, for example SlopeDirection
            // rather than its field name.
            OverlayEditor.InitializeProperties(this, new[] { "OutputSurfaceLayer", "PreprocessingSmoothingSteps", "Opacity", "SlopeDirection", "BackSlopesNegative" });
        }

        public ProjectVariables ProjVars
        {
            get { return _projVars; }
            set
            {
                if (_projVars != value)
                {
                    _projVars = value;
                    OnPropertyChanged("ProjVars");
                }
            }
        }

        public int PreprocessingSmoothingSteps
        {
            get { return _preprocessingSmoothingSteps; }
            set
            {
                if (_preprocessingSmoothingSteps != value)
                {
                    _preprocessingSmoothingSteps = value;
                    OnPropertyChanged("PreprocessingSmoothingSteps");
                }
            }
        }

        /// <summary>
        /// Stored in _direction, while the notification uses the property name so that listeners
        /// receive the name they bind to.
        /// </summary>
        public double SlopeDirection
        {
            get { return _direction; }
            set
            {
                if (_direction != value)
                {
                    _direction = value;
                    OnPropertyChanged("SlopeDirection");
                }
            }
        }

        public bool BackSlopesNegative
        {
            get { return _backSlopesNegative; }
            set
            {
                if (_backSlopesNegative != value)
                {
                    _backSlopesNegative = value;
                    OnPropertyChanged("BackSlopesNegative");
                }
            }
        }


        /// <summary>
        /// Notifies even when the value is unchanged, unlike the setters above.
        /// </summary>
        public bool OutputSurfaceLayer
        {
            get { return _outputSurfaceLayer; }
            set
            {
                _outputSurfaceLayer = value;
                OnPropertyChanged("OutputSurfaceLayer");
            }
        }

        /// <summary>
        /// A RasterStore, not the RasterStoreFast used by the accumulated-flow data.
        /// </summary>
        public RasterStore ResultRasterStore
        {
            get { return _resultRasterStore; }
            set
            {
                _resultRasterStore = value;
                OnPropertyChanged("ResultRasterStore");
            }
        }

        public WriteableBitmap ResultBitmap
        {
            get { return _resultBitmap; }
            set
            {
                _resultBitmap = value;
                OnPropertyChanged("ResultBitmap");
            }
        }

        public int UtmZone
        {
            get { return _utmZone; }
            set
            {
                _utmZone = value;
                OnPropertyChanged("UtmZone");
            }
        }

        public string UtmNs
        {
            get { return _utmZoneNs; }
            set
            {
                _utmZoneNs = value;
                OnPropertyChanged("UtmNs");
            }
        }

        [XmlIgnore]
        public override string MapperId
        {
            get {
                // Built from the prefix and Id on first read. XmlIgnore keeps it out of XML
                // serialization, and assigning null makes the next read rebuild it.
                if (_mapperId == null)
                {
                    _mapperId = MAPPER_ID_PREFIX + Id;
                }
                return _mapperId;
            }
            set { _mapperId = value; }
        }

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        /// <summary>
        /// Returns a list of active, real surfaces
        /// </summary>
        /// <returns></returns>
        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            // Selects the layers whose IsActiveRealSurface is true. Cast throws if a layer is not
            // an ElevationLayerVariables, and ProjVars must be set.
            return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();
        }
    }
}
