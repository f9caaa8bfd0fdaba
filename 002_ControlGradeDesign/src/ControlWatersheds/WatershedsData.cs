/*
 * Holds the user's settings for the watersheds overlay (segmentation method, number of smoothing
 * passes, surface output flag, opacity) and the raster and bitmap from the last run. Each setter
 * raises a property-changed notification that an editor can react to by rerunning or restyling,
 * and the constructor registers four of these properties with OverlayEditor.InitializeProperties.
 * The class also supplies the map layer id and picks the active real elevation surfaces from the
 * project variables as segmentation input.
 */
using ControlLayerManagement.Models;
using ControlOverlays;
using GradeDesignProjectVariables;
using MapLib;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlWatersheds
{
    /// <summary>
    /// Settings and results for the watersheds overlay, on the pattern of the sibling raster tools.
    /// </summary>
    public class WatershedsData : LayerVariables
    {
        /// <summary>
        /// Joined with the layer Id to build the default mapper id; an Id whose text is 7 gives
        /// "WatershedsOverlay7".
        /// </summary>
        public const string MAPPER_ID_PREFIX = "WatershedsOverlay";

        private ProjectVariables _projVars;
        private WatershedsMethod _method = WatershedsMethod.Rainfall;
        /// <summary>
        /// Number of smoothing passes run before segmentation; 0 makes the editor segment the
        /// unsmoothed grid.
        /// </summary>
        private int _preprocessingSmoothingSteps = 5;
        private bool _outputSurfaceLayer = true;
        private RasterStore _resultRasterStore;
        private WriteableBitmap _resultBitmap;
        private string _mapperId;

        public WatershedsData() : base()
        {
            OverlayEditor.InitializeProperties(this, nameof(Method), nameof(PreprocessingSmoothingSteps), nameof(OutputSurfaceLayer), nameof(Opacity));
        }

        public ProjectVariables ProjVars
        {
            get { return _projVars; }
            set
            {
                if (_projVars != value)
                {
                    _projVars = value;
                    OnPropertyChanged(nameof(ProjVars));
                }
            }
        }

        public WatershedsMethod Method
        {
            get { return _method; }
            set
            {
                if (_method != value)
                {
                    _method = value;
                    OnPropertyChanged(nameof(Method));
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
                    OnPropertyChanged(nameof(PreprocessingSmoothingSteps));
                }
            }
        }

        public bool OutputSurfaceLayer
        {
            get { return _outputSurfaceLayer; }
            // Unlike the other setters, this one raises the notification even when the value is
            // unchanged.
            set
            {
                _outputSurfaceLayer = value;
                OnPropertyChanged(nameof(OutputSurfaceLayer));
            }
        }

        public RasterStore ResultRasterStore
        {
            get { return _resultRasterStore; }
            set { _resultRasterStore = value; OnPropertyChanged(nameof(ResultRasterStore)); }
        }

        public WriteableBitmap ResultBitmap
        {
            get { return _resultBitmap; }
            set { _resultBitmap = value; OnPropertyChanged(nameof(ResultBitmap)); }
        }

        /// <summary>
        /// Kept out of XML, so after loading the id is rebuilt from the prefix and Id unless it is
        /// set explicitly.
        /// </summary>
        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                // Built once on first read; later changes to Id do not change the cached value.
                if (_mapperId == null)
                {
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                }
                return _mapperId;
            }
            set { _mapperId = value; }
        }

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            // Needs ProjVars to be set. Cast throws if any elevation layer is not an
            // ElevationLayerVariables, and the list may be empty.
            return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();
        }
    }
}
