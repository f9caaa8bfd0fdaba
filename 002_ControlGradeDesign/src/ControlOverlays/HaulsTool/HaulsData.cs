using ControlLayerManagement.Models;
using GradeDesignProjectVariables;
using MapLib;
using SurfaceLib;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlOverlays.HaulsTool
{
    /// <summary>
    /// Settings and results of the hauls tool: the trips that move the cut of the shown design
    /// surfaces to their fill, binned by distance, and a haul map of where the trips go.
    /// </summary>
    public class HaulsData : LayerVariables
    {
        public const string MAPPER_ID_PREFIX = "HaulsOverlay";

        private ProjectVariables _projVars;
        private double _compactionRatio = 1.0;
        private HaulAggregation _aggregation = HaulAggregation.VolumeSum;
        private bool _outputSurfaceLayer = true;
        private bool _canApply = true;
        private string _statistics;
        private List<DistanceBin> _distanceBins = new List<DistanceBin>();
        private RasterStore _resultRasterStore;
        private WriteableBitmap _resultBitmap;
        private string _mapperId;

        public HaulsData()
        {
            OverlayEditor.InitializeProperties(this, nameof(CompactionRatio), nameof(Aggregation), nameof(OutputSurfaceLayer));
        }

        [XmlIgnore]
        public ProjectVariables ProjVars
        {
            get => _projVars;
            set => setValue(ref _projVars, value);
        }

        /// <summary>
        /// Volume of cut that makes one volume of fill.
        /// </summary>
        public double CompactionRatio
        {
            get => _compactionRatio;
            set => setValue(ref _compactionRatio, value);
        }

        /// <summary>
        /// How the trips crossing a cell make the value of the haul map there.
        /// </summary>
        public HaulAggregation Aggregation
        {
            get => _aggregation;
            set => setValue(ref _aggregation, value);
        }

        /// <summary>
        /// Whether closing the window adds the haul map as a new layer.
        /// </summary>
        public bool OutputSurfaceLayer
        {
            get => _outputSurfaceLayer;
            set => setValue(ref _outputSurfaceLayer, value);
        }

        [XmlIgnore]
        public bool CanApply
        {
            get => _canApply;
            set => setValue(ref _canApply, value);
        }

        [XmlIgnore]
        public string Statistics
        {
            get => _statistics;
            set => setValue(ref _statistics, value);
        }

        [XmlIgnore]
        public List<DistanceBin> DistanceBins
        {
            get => _distanceBins;
            set => setValue(ref _distanceBins, value);
        }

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
        /// The shown surfaces of one type, topmost first.
        /// </summary>
        public List<ElevationLayerVariables> GetActiveSurfaces(SurfaceType type)
        {
            return ProjVars?.ElevationLayers?.OfType<ElevationLayerVariables>().Where(l => l.IsActive && l.SurfaceType == type).ToList()
                ?? new List<ElevationLayerVariables>();
        }
    }
}
