using System.CodeDom;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using CommonLib.Models;
using ControlGradeDesign.Overlays.Depressions;
using ControlLayerManagement.Models;
using GeoImageLib;
using GradeDesignProjectVariables;
using MapLib;

namespace ControlDepressions
{
    public class DepressionsData: LayerVariables, IHasUtmZoneUtmNs
    {
        private ProjectVariables _projVars;
        /// <summary>
        /// Prefix for MapperId, which appends the layer Id to it.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "SurfaceDepressionsOverlay";
        
        /// <summary>
        /// Configure the instance
        /// </summary>
        public DepressionsData()
        {
            // Field initializers run before this body, so the defaults declared below only remain
            // for values the cache does not supply.
            CacheUtil.PopulateFromCache(this);
        }

        private double _minDepressionsDepth = 0.1;
        private bool _outputSurfaceLayer = true;

        public ProjectVariables ProjVars
        {
            get => _projVars;
            set => setValue(ref _projVars, value);
        }

        /// <summary>
        /// Selects whether to show only the isoBlobs containing the
        /// maximum number of SurfacePoints
        /// </summary>
        [Cache] public bool FilterDepressions
        {
            get => _filterDepressions;
            set => setValue(ref _filterDepressions, value);
        }

        /// <summary>
        /// When processing the grid, ignore all grid points above this depth.
        /// </summary>
        [Cache]
        public double MinDepressionsDepth
        {
            get => _minDepressionsDepth;
            set => setValue(ref _minDepressionsDepth, value);
        }
        
        /// <summary>
        /// Determines whether to generate a new surface that is the result 
        /// of this overlay. This new surface can then be pass forwards into 
        /// other modules that may require a surface as an input.
        /// </summary>
        [Cache]
        public bool OutputSurfaceLayer
        {
            get => _outputSurfaceLayer;
            set => setValue(ref _outputSurfaceLayer, value);
        }

        /// <summary>
        /// Gets or sets the freeboard value (m) the generated surface will be
        /// higher by. 
        /// </summary>
        [Cache]
        public double FreeboardM
        {
            get => _freeboardM;
            set => setValue(ref _freeboardM, value);
        }

        /// <summary>
        /// Gets or sets the format in which the depressions' statistics
        /// will be displayed. The formats include English and Metric
        /// </summary>
        [Cache]
        public StatsFormat StatsFormat
        {
            get => _statsFormat;
            set => setValue(ref _statsFormat, value);
        }

        /// <summary>
        /// The depression chosen from the depression list. This can be
        /// any depression in the generated list, including the aggregated
        /// one that encompasses every depression.
        /// </summary>
        public Depression ChosenDepression
        {
            get => _chosenDepression;
            set => setValue(ref _chosenDepression, value);
        }

        /// <summary>
        /// The result's RasterStore object. This will be used to
        /// output a surface to the rest of the system, which will
        /// allow the depression to be previewed in the 3D window.
        /// </summary>
        public RasterStoreFast ResultRasterStore
        {
            get => _resultRasterStore;
            set => setValue(ref _resultRasterStore, value);
        }

        /// <summary>
        /// The resulting, generated bitmap that is displayed in the overlay.
        /// </summary>
        public WriteableBitmap ResultBitmap
        {
            get => _resultBitmap;
            set
            {
                // Raises the notification on every assignment, including when the same bitmap
                // instance is assigned again, so bindings refresh after the pixels are rewritten
                // in place.
                _resultBitmap = value;
                OnPropertyChanged(nameof(ResultBitmap));
            }
        }
        
        /// <summary>
        /// The area of the largest depression
        /// </summary>
        public double DepressionAreaM2
        {
            get => _depressionAreaM2;
            set => setValue(ref _depressionAreaM2, value);
        }
        
        /// <summary>
        /// The volume of the largest depression
        /// </summary>
        public double DepressionVolumeM3
        {
            get => _depressionVolumeM3;
            set => setValue(ref _depressionVolumeM3, value);
        }

        /// <summary>
        /// The maximum depth that we've encountered.
        /// </summary>
        public double MaxDepthEncountered
        {
            get => _maxDepthEncountered;
            set => setValue(ref _maxDepthEncountered, value);
        }

        /// <summary>
        /// Gets or sets the UTM zone of the field the project is configured
        /// to work with
        /// </summary>
        public int UtmZone
        {
            get => _utmZone;
            set => setValue(ref _utmZone, value);
        }

        /// <summary>
        /// The UTM zone N/S part.
        /// </summary>
        public string UtmNs
        {
            get => _utmZoneNs;
            set => setValue(ref _utmZoneNs, value);
        }
        
        private StatsFormat _statsFormat = StatsFormat.English;
        /// <summary>
        /// Starts as an empty Depression rather than null, so bindings have an object to read
        /// before any list is generated.
        /// </summary>
        private Depression _chosenDepression = new Depression();
        private RasterStoreFast _resultRasterStore;
        private WriteableBitmap _resultBitmap;
        private double _depressionAreaM2;
        private double _depressionVolumeM3;
        private double _freeboardM;
        private double _maxDepthEncountered;
        private int _utmZone;
        /// <summary>
        /// Defaults to the southern half until the field's zone is assigned.
        /// </summary>
        private string _utmZoneNs = "S";
        private bool _filterDepressions;
        private string _mapperId;

        /// <summary>
        /// Not written to XML, so after loading, the value is rebuilt from Id on first read unless
        /// it is set first.
        /// </summary>
        [XmlIgnore]
        public override string MapperId
        {
            // Built lazily from the prefix and Id on first read, then kept. With an Id of 7 this
            // gives "SurfaceDepressionsOverlay7". A later change to Id does not alter it, but
            // assigning null makes the next read rebuild it.
            get => _mapperId ??= MAPPER_ID_PREFIX + Id;
            set => _mapperId = value;
        }

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }
    }
}
