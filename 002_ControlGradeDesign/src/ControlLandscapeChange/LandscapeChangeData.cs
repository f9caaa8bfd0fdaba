using ControlLayerManagement.Models;
using GradeDesignProjectVariables;
using MapLib;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlLandscapeChange
{
    /// <summary>
    /// Settings and result of the landscape change tool: how far the shown surfaces lie off their
    /// plane of best fit, as a raster. The window sets the smoothing and the sign.
    /// </summary>
    public class LandscapeChangeData : LayerVariables
    {
        public const string MAPPER_ID_PREFIX = "LandscapeChangeOverlay";

        private ProjectVariables _projVars;
        private bool _outputSurfaceLayer = true;
        private RasterStore _resultRasterStore;
        private WriteableBitmap _resultBitmap;
        private string _mapperId;

        [XmlIgnore]
        public ProjectVariables ProjVars
        {
            get => _projVars;
            set => setValue(ref _projVars, value);
        }

        /// <summary>
        /// Whether closing the window adds the change as a new layer.
        /// </summary>
        public bool OutputSurfaceLayer
        {
            get => _outputSurfaceLayer;
            set => setValue(ref _outputSurfaceLayer, value);
        }

        public int SmoothingSteps { get; set; }

        public bool CalculateAbovePlaneAsPositive { get; set; }

        [XmlIgnore]
        public RasterStore ResultRasterStore
        {
            get => _resultRasterStore;
            set => setValue(ref _resultRasterStore, value);
        }

        [XmlIgnore]
        public WriteableBitmap ResultBitmap
        {
            get => _resultBitmap;
            set => setValue(ref _resultBitmap, value);
        }

        [XmlIgnore]
        public override string MapperId
        {
            get => _mapperId ??= MAPPER_ID_PREFIX + Id;
            set => _mapperId = value;
        }

        protected override BitmapSource CreateThumbview(int width, int height) => null;

        /// <summary>
        /// The active original and design surfaces, topmost first.
        /// </summary>
        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            return ProjVars?.ElevationLayers?.OfType<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList()
                ?? new List<ElevationLayerVariables>();
        }
    }
}
