/*
 * Holds the settings and the latest result of the slope overlay, which SlopeEditor reads and
 * fills. The constructor registers the settings it names with OverlayEditor.InitializeProperties.
 * The editor acts on changes of PreprocessingSmoothingSteps and Opacity. ResultRasterStore and
 * ResultBitmap are cleared when each editor run starts and set when a run finishes with a grid.
 * GetActiveRealSurfaces supplies the surfaces the editor combines into its source.
 */
using ControlLayerManagement.Models;
using ControlOverlays;
using GradeDesignProjectVariables;
using MapLib;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlSlope
{
    /// <summary>
    /// Settings and results for the slope overlay, on the pattern of the aspect tool. The clip
    /// modes remove slopes inside or outside MinimumSlope..MaximumSlope (m/m).
    /// </summary>
    public class SlopeData : LayerVariables
    {
        /// <summary>
        /// The mapper id is this prefix followed by the layer's Id.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "SlopeOverlay";

        private ProjectVariables _projVars;
        private RasterStore _resultRasterStore = null;
        private WriteableBitmap _resultBitmap = null;
        /// <summary>
        /// Five smoothing passes run before the slope by default; zero runs none and uses the grid
        /// as it is.
        /// </summary>
        private int _preprocessingSmoothingSteps = 5;
        private bool _outputSurfaceLayer = true;
        private RangeClipMode _currentRangeClipMode = RangeClipMode.None;
        private double _minimumSlope = 0.0;
        /// <summary>
        /// The default range is 0 to 0.001 m/m, a rise of up to 1 m over 1000 m.
        /// </summary>
        private double _maximumSlope = 0.001;
        private string _mapperId = null;

        public SlopeData() : base()
        {
            OverlayEditor.InitializeProperties(this, new string[] { nameof(OutputSurfaceLayer), nameof(PreprocessingSmoothingSteps), nameof(Opacity), nameof(MinimumSlope), nameof(MaximumSlope) });
        }

        public ProjectVariables ProjVars
        {
            get { return _projVars; }
            set
            {
                // Setters with an equality check raise PropertyChanged only on a real change.
                // OutputSurfaceLayer and the two result properties raise it on every set.
                if (_projVars != value)
                {
                    _projVars = value;
                    OnPropertyChanged(nameof(ProjVars));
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
            set
            {
                _outputSurfaceLayer = value;
                OnPropertyChanged(nameof(OutputSurfaceLayer));
            }
        }

        /// <summary>
        /// Set by the window's clip buttons, which then call Update themselves.
        /// </summary>
        public RangeClipMode CurrentRangeClipMode
        {
            get { return _currentRangeClipMode; }
            set
            {
                if (_currentRangeClipMode != value)
                {
                    _currentRangeClipMode = value;
                    OnPropertyChanged(nameof(CurrentRangeClipMode));
                }
            }
        }

        public double MinimumSlope
        {
            get { return _minimumSlope; }
            set
            {
                if (_minimumSlope != value)
                {
                    _minimumSlope = value;
                    OnPropertyChanged(nameof(MinimumSlope));
                }
            }
        }

        public double MaximumSlope
        {
            get { return _maximumSlope; }
            set
            {
                if (_maximumSlope != value)
                {
                    _maximumSlope = value;
                    OnPropertyChanged(nameof(MaximumSlope));
                }
            }
        }

        /// <summary>
        /// The editor sets this on completion of a run and sets it to null when a new run starts,
        /// so between the two it is empty.
        /// </summary>
        public RasterStore ResultRasterStore
        {
            get { return _resultRasterStore; }
            set { _resultRasterStore = value; OnPropertyChanged(nameof(ResultRasterStore)); }
        }

        /// <summary>
        /// Bitmap of ResultRasterStore drawn with continuous colours and hillshading; it is also
        /// the image given to the map layer.
        /// </summary>
        public WriteableBitmap ResultBitmap
        {
            get { return _resultBitmap; }
            set { _resultBitmap = value; OnPropertyChanged(nameof(ResultBitmap)); }
        }

        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                // Built from Id at the first read and then kept, so a later change of Id has no
                // effect unless MapperId is set again.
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

        /// <summary>
        /// Reads ProjVars, so that must be set first. Every entry of ElevationLayers must be an
        /// ElevationLayerVariables for the cast. The editor calls this from its worker thread.
        /// </summary>
        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();
        }
    }
}
