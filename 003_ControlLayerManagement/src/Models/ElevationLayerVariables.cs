/*
 * Holds one raster elevation surface with its kind, a selection bit mask and cached bitmaps, plus
 * the grid operations run on such surfaces. Point lookups map UTM coordinates to a column and a
 * row counted down from the top edge. Grid builders sample each output cell at its centre from an
 * ordered layer list, and the first layer with data wins. Assigning GridLayer drops the cached
 * bitmap, hull and thumbnail, and clears the selection when the grid shape changes. Static helpers
 * merge, clip, difference and combine grids, and build cut/fill, slope and distribution reports,
 * bitmaps, KML, CSV rows and a Base64 grid encoding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Runtime.Serialization;
using System.Windows.Media.Imaging;
using SharpKml.Dom;
using CommonLib.HelperCode;
using Messaging;
using TopoLib;
using size = System.Windows.Size;
using MapLib;
using static CommonLib.Telemetry;
using static NGettext.Wpf.Translation;
using System.Xml.Serialization;
using CommonLib.MathUtils;
using SurfaceLib;
using SurfaceLib.HelperCode;
using static SurfaceLib.HelperCode.ThinPlate;
using NGettext.Wpf;

// ReSharper disable once CheckNamespace
namespace ControlLayerManagement.Models
{
    /// <remarks>
    /// NOTE: Be sure to keep the data contract name the same for backward compatibility
    /// </remarks>

    [Serializable]
    [DataContract(Name = "ElevationLayers")]
    public class ElevationLayerVariables : LayerVariables, IExportToCsv, IDisposable
    {
        #region Public Constants

        /// <summary>
        /// The mapper id is this prefix followed by the layer Id, built lazily in MapperId.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "elevation";

        #endregion

        #region Public Properties

        /// <summary>
        /// Serialized grid behind the surface. Most grid edits in this class end by assigning
        /// through this property or through its Grid, so that views derived from the grid are
        /// refreshed.
        /// </summary>
        [DataMember]
        public SerializableGridLayer GridLayer
        {
            get { return _gridLayer; }
            set
            {
                // The selection holds one bit per cell at index row*columns+col, so it only stays
                // meaningful for a grid with the same envelope and cell count; otherwise it is
                // dropped. When either the old or the new grid is null, the selection is kept.
                if (_gridLayer != null
                    && value != null
                    && (_gridLayer.Envelope != value.Envelope
                            || _gridLayer.Grid.Length != value.Grid.Length))
                {
                    Selection = null;
                }
                _gridLayer = value;
                // Both caches were derived from the old grid. Nulling them makes the bitmap and
                // hull getters rebuild them from the new one on next use.
                _elevationBitmap = null;
                _gridNonNullConvexHull = null;
                // ARGB-byte colour grids keep the text format that SourceColorIsARGBByte sets; all
                // other grids are stored in the binary format.
                if (_gridLayer != null
                    && !SourceColorIsARGBByte)
                {
                    _gridLayer.GridStringFormat = SerializableGridLayer.GridStringFormats.Binary;
                }
                // The cached thumbnails were drawn from the old bitmap, so they must go too.
                ClearThumbviewCache();
                OnPropertyChanged(nameof(GridLayer));
            }
        }

        /// <summary>
        /// Convex hull of the cells that hold data. It is computed once per grid and cached until
        /// GridLayer is assigned again.
        /// </summary>
        [XmlIgnore]
        public List<System.Windows.Point> GridNonNullConvexHull
        {
            get
            {
                // The field is read once into a local, so a concurrent reset of the field to null
                // cannot make this getter return null after the check.
                var gridNonNullConvexHull = _gridNonNullConvexHull;

                if (gridNonNullConvexHull == null)
                {
                    gridNonNullConvexHull = _gridNonNullConvexHull = GridHelpers.GetGridNonNullConvexHull(GridLayer.Grid, GridLayer.Envelope, GridLayer.NullValue);
                }
                return gridNonNullConvexHull;
            }
        }

        /// <summary>
        /// double.MaxValue here and double.MinValue in the maximum act as "not set" markers, and
        /// the default colouring path then takes the range from the grid statistics.
        /// CreateElevationBitmap sets an explicit range, and ScaleElevations resets both markers.
        /// </summary>
        [XmlIgnore]
        public double BitmapAltitudeRangeMin { get; private set; } = double.MaxValue;

        [XmlIgnore]
        public double BitmapAltitudeRangeMax { get; private set; } = double.MinValue;

        [DataMember]
        public SurfaceType SurfaceType
        {
            get { return _surfaceType; }
            set
            {
                if (_surfaceType == value)
                {
                    return;
                }
                _surfaceType = value;

                // IsDesignSurface, the letter and the tooltip are all derived from the type, so
                // bindings to them are told to refresh as well.
                OnPropertyChanged(nameof(SurfaceType));
                OnPropertyChanged(nameof(IsDesignSurface));
                OnPropertyChanged(nameof(SurfaceTypeLetter));
                OnPropertyChanged(nameof(SurfaceTypeToolTip));
            }
        }

        /// <summary>
        /// A null input yields Unknown through the sequence overload.
        /// </summary>
        public static SurfaceType CombineSurfaceTypes(IEnumerable<ElevationLayerVariables> layers)
        {
            return CombineSurfaceTypes(layers?.Select(L => L.SurfaceType));
        }

        public static SurfaceType CombineSurfaceTypes(IEnumerable<SurfaceType> types)
        {
            // A null or empty sequence has no type to combine.
            if (types == null
                || !types.Any())
            {
                return SurfaceType.Unknown;
            }

            if (types.CountIs(1))
            {
                return types.First();
            }
            // Folds left to right with the pairwise rule. For example, Original then Difference
            // gives Design, and Design then Overlay gives Overlay.
            return types.Aggregate(CombineSurfaceTypes);
        }

        /// <summary>
        /// Pairwise rule, symmetric in its arguments. Equal types stay as they are, any mix of
        /// Original, Design and Difference gives Design, and any unequal pair involving another
        /// type gives Overlay. The recursive call only swaps the arguments when A is one of the
        /// three main types. The swapped call then ends in the first check, the second check or the
        /// final return, so the recursion is at most one level deep.
        /// </summary>
        public static SurfaceType CombineSurfaceTypes(SurfaceType A, SurfaceType B)
        {
            if (A == B
                || (A == SurfaceType.DesignSurface
                        && B == SurfaceType.OriginalSurface))
            {
                return A;
            }
            if ((A == SurfaceType.OriginalSurface
                    || A == SurfaceType.DesignSurface)
                && B == SurfaceType.DifferenceSurface)
            {
                return SurfaceType.DesignSurface; //Designs win over original
            }
            if (A == SurfaceType.OriginalSurface
                    || A == SurfaceType.DesignSurface
                    || A == SurfaceType.DifferenceSurface)
            {
                return CombineSurfaceTypes(B, A);
            }
            return SurfaceType.OverlaySurface;
        }

        #region Layer bitmap

        /// <summary>
        /// Cached rendering of the grid. Null means it is not yet built or was invalidated, and
        /// CreateThumbview or the export code rebuild it through createAndSetElevationBitmap.
        /// </summary>
        private WriteableBitmap _elevationBitmap { get; set; }

        [XmlIgnore]
        public WriteableBitmap ElevationBitmap
        {
            get
            {
                return _elevationBitmap;
            }
            set
            {
                if (_elevationBitmap != value)
                {
                    _elevationBitmap = value;
                }
                // Even when the same bitmap is assigned again, the thumbnail cache is cleared and
                // the thumbnail is redrawn if its size is known.
                ClearThumbviewCache();
                // A zero size means no thumbnail size has been set, so nothing is drawn.
                if (ThumbviewDimensions.Width > 0
                    && ThumbviewDimensions.Height > 0)
                {
                    Thumbview = CreateThumbview(Convert.ToInt32(ThumbviewDimensions.Width), Convert.ToInt32(ThumbviewDimensions.Height));
                }
                OnPropertyChanged(nameof(ElevationBitmap));
            }
        }

        #endregion

        #region Overrides

        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                // Built on first read from the prefix and the Id. An explicit set replaces it, and
                // setting null makes the next read rebuild it.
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

        [XmlIgnore]
        public override bool IsDesignSurface => SurfaceType == SurfaceType.DesignSurface;

        [XmlIgnore]
        public override string SurfaceTypeLetter
        {
            get
            {
                // Design gets D, haul maps get H, and the analysis and overlay kinds get O.
                // Original and any unlisted type show no letter.
                switch (SurfaceType)
                {
                    case SurfaceType.DesignSurface:
                        return "D";

                    case SurfaceType.OriginalSurface:
                        return null;

                    case SurfaceType.DifferenceSurface:
                    case SurfaceType.DepressionSurface:
                    case SurfaceType.WettingFrontSurface:
                    case SurfaceType.OverlaySurface:
                    case SurfaceType.WatershedSurface:
                    case SurfaceType.WetnessIndexSurface:
                    case SurfaceType.AspectSurface:
                    case SurfaceType.SlopeSurface:
                        return "O";

                    case SurfaceType.HaulMap:
                        return "H";

                    default:
                        return null;
                }
            }
        }

        [XmlIgnore]
        public override string SurfaceTypeToolTip
        {
            get
            {
                // Design is tested before the overlay check, so a design surface never shows the
                // overlay text.
                if (SurfaceType == SurfaceType.DesignSurface)
                {
                    return _("This is a design surface that has been created. If you want to use it as a base for further designs you must first change it to an original elevation layer using the Layer menu.");
                }

                if (IsOverlay)
                {
                    return _("This is an overlay layer. It cannot participate directly in the process of making designs. However, it can be used to aid your design process by adding relevant context.");
                }
                return null;
            }
        }

        /// <summary>
        /// Names the units of the grid values. Layers built in this class set "METERS", and
        /// ConvertToMeters treats "FEET" specially.
        /// </summary>
        [DataMember]
        public string DataUnits
        {
            get { return _dataUnits; }
            set
            {
                if (_dataUnits != value)
                {
                    _dataUnits = value;
                    OnPropertyChanged(nameof(DataUnits));
                }
            }
        }

        /// <summary>
        /// True when the grid holds packed ARGB colour values instead of heights. Such grids are
        /// drawn directly as colours, not through a colour table.
        /// </summary>
        public bool SourceColorIsARGBByte
        {
            get
            {
                return _sourceColorIsARGBByte;
            }
            set
            {
                // Only turning the flag on changes the stored format, switching it to text.
                // Turning it off leaves the current format, and a later GridLayer assignment picks
                // binary again for non-ARGB grids.
                if (value && _gridLayer != null)
                {
                    _gridLayer.GridStringFormat = SerializableGridLayer.GridStringFormats.Text;
                }
                setValue(ref _sourceColorIsARGBByte, value, nameof(SourceColorIsARGBByte));
            }
        }

        /// <summary>
        /// Colour tables copied from the source raster. Depression surfaces can use either one, and
        /// haul maps use the continuous table, when their bitmaps are rebuilt.
        /// </summary>
        public List<DiscreteColorTableEntry> SourceColorTableList { get; set; }
        public ContinuousColorTables SourceContinuousColorTable { get; set; }

        public override string TypeAndName
        {
            get
            {
                // Every type other than original and design is labelled overlay here, including
                // Unknown and difference surfaces.
                var surfaceKind = SurfaceType == SurfaceType.OriginalSurface
                    ? _("base")
                    : SurfaceType == SurfaceType.DesignSurface
                        ? _("design")
                        : _("overlay");
                // The name is quoted only when present, giving for example Surface (design) 'Pad
                // A'.
                if (!string.IsNullOrEmpty(DisplayName))
                {
                    return _("Surface ({0}) '{1}'", surfaceKind, DisplayName);
                }
                return _("Surface ({0})", surfaceKind);
            }
        }

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            // The full bitmap is built on first use, so the thumbnail and ElevationBitmap share
            // one rendering.
            if (_elevationBitmap == null)
            {
                createAndSetElevationBitmap();
            }
            return createThumbview(_elevationBitmap, width, height);
        }

        private BitmapSource createThumbview(BitmapSource fullElevationBitmap, int width, int height)
        {
            // Cached thumbnails are looked up by size first, so repeated requests skip rendering.
            var thumbview = GetCachedThumbview(width, height);
            if (thumbview != null)
            {
                return thumbview;
            }
            // A zero dimension cannot be rendered, and nothing is cached for it.
            if (width == 0 || height == 0)
            {
                return null;
            }
            // Fits the image inside the target, keeping its aspect ratio, and centres it. Example:
            // a 200x100 source in a 64x64 target has aspect 2 against 1. It is drawn 64 wide and
            // 32 high with left 0 and top 16, which leaves empty bands above and below.
            if (fullElevationBitmap != null)
            {
                double sourceAspect = fullElevationBitmap.Width / fullElevationBitmap.Height;
                double targetAspect = (double)width / (double)height;
                double drawWidth, drawHeight;
                if (sourceAspect >= targetAspect)
                {
                    drawWidth = width;
                    // The cast truncates, so the drawn size is a whole number of pixels and does
                    // not exceed the target.
                    drawHeight = (int)(width / sourceAspect);
                }
                else
                {
                    drawWidth = (int)(height * sourceAspect);
                    drawHeight = height;
                }
                double left = (width - drawWidth) / 2d;
                double top = (height - drawHeight) / 2d;
                var visual = new DrawingVisual();
                var drawingContext = visual.RenderOpen();
                var drawRect = new System.Windows.Rect(left, top, drawWidth, drawHeight);
                drawingContext.DrawImage(fullElevationBitmap, drawRect);
                drawingContext.Close();
                // At 96 DPI one device-independent unit equals one pixel, so the drawing rectangle
                // maps directly onto the width-by-height target.
                var renderTarget = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                renderTarget.Render(visual);
                thumbview = renderTarget;
            }
            // A null thumbnail (no bitmap available) is not cached, so a later call tries again.
            if (thumbview != null)
            {
                SetCacheThumbview(thumbview);
            }
            return thumbview;
        }

        #endregion

        #endregion

        #region Private Constants

        /// <summary>
        /// Cached hull; null until GridNonNullConvexHull computes it.
        /// </summary>
        private List<System.Windows.Point> _gridNonNullConvexHull;
        /// <summary>
        /// New layers start as original surfaces. The raster constructor keeps this default for
        /// Unknown source types.
        /// </summary>
        private SurfaceType _surfaceType = SurfaceType.OriginalSurface;
        private string _mapperId;
        public static double[,] SMOOTHING_KERNEL5 = new double[,]
        { {1, 4,  7,  4, 1},
            {4, 16, 26, 16, 4},
            {7, 26, 41, 26, 7},
            {4, 16, 26, 16, 4},
            {1, 4,  7,  4, 1}
        };
        /// <summary>
        /// Weights used by Smooth for the 3x3 neighbourhood. The centre weighs 41, edge neighbours
        /// 26 and corners 16, which sum to 209.
        /// </summary>
        public static double[,] SMOOTHING_KERNEL3 = new double[,]
        { {16, 26, 16},
            {26, 41, 26},
            {16, 26, 16}
        };

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves the grid null. Clone uses it and fills the properties afterwards.
        /// </summary>
        public ElevationLayerVariables()
        {
        }

        /// <summary>
        /// Takes the grid as given without going through the GridLayer setter, so no change
        /// notification is raised and no cache or selection is touched. The grid is always switched
        /// to the binary string format here, even for colour grids.
        /// </summary>
        public ElevationLayerVariables(bool isSelected, double opacity, SerializableGridLayer gridLayer)
            : base(isSelected, opacity)
        {
            _gridLayer = gridLayer;
            if (_gridLayer != null)
            {
                _gridLayer.GridStringFormat = SerializableGridLayer.GridStringFormats.Binary;
            }
        }

        public ElevationLayerVariables(RasterStoreFast rasterStore)
        {
            // Store details to assist in layer rebuilding
            this.SourceColorTableList = rasterStore.ColorTableList;
            this.SourceContinuousColorTable = rasterStore.ContinuousColorTable;
            // This is set while _gridLayer is still null, so the setter's switch to text format
            // has no grid to act on. For ARGB grids the format stays whatever the conversion below
            // produced.
            this.SourceColorIsARGBByte = rasterStore.RasterDataType == RasterDataTypes.ARGBBYTE;

            _gridLayer = SerializableGridLayerHelpers.ToSerializableGridLayer(rasterStore);
            if (_gridLayer != null
                && !SourceColorIsARGBByte)
            {
                _gridLayer.GridStringFormat = SerializableGridLayer.GridStringFormats.Binary;
            }
            _dataUnits = rasterStore.DataUnits;
            // Maps the raster's layer kind. Original overlays count as original, design overlays
            // count as difference, and Unknown keeps the OriginalSurface default. Assigning
            // through SurfaceType raises its change notifications.
            switch (rasterStore.LayerType)
            {
                case SurfaceLayerTypesV2.Unknown:
                    break;

                case SurfaceLayerTypesV2.OriginalSurface:
                case SurfaceLayerTypesV2.OriginalOverlaySurface:
                    SurfaceType = SurfaceType.OriginalSurface;
                    break;

                case SurfaceLayerTypesV2.DesignSurface:
                    SurfaceType = SurfaceType.DesignSurface;
                    break;

                case SurfaceLayerTypesV2.DifferenceSurface:
                case SurfaceLayerTypesV2.DesignOverlaySurface:
                    SurfaceType = SurfaceType.DifferenceSurface;
                    break;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Only original, design and difference surfaces have a raster counterpart, and every other
        /// type is written as Unknown. Read back through the raster constructor, those kinds become
        /// original surfaces.
        /// </summary>
        public RasterStoreFast ToRasterStore()
        {
            SurfaceLayerTypesV2 surfaceLayerType;
            switch (SurfaceType)
            {
                case SurfaceType.OriginalSurface:
                    surfaceLayerType = SurfaceLayerTypesV2.OriginalSurface;
                    break;
                case SurfaceType.DesignSurface:
                    surfaceLayerType = SurfaceLayerTypesV2.DesignSurface;
                    break;
                case SurfaceType.DifferenceSurface:
                    surfaceLayerType = SurfaceLayerTypesV2.DifferenceSurface;
                    break;
                case SurfaceType.Unknown:
                case SurfaceType.DepressionSurface:
                case SurfaceType.WettingFrontSurface:
                case SurfaceType.OverlaySurface:
                case SurfaceType.WatershedSurface:
                case SurfaceType.WetnessIndexSurface:
                case SurfaceType.AspectSurface:
                case SurfaceType.SlopeSurface:
                case SurfaceType.HaulMap:
                default:
                    surfaceLayerType = SurfaceLayerTypesV2.Unknown;
                    break;
            }

            return SerializableGridLayerHelpers.ToRasterStore(GridLayer, DisplayName, surfaceLayerType);
        }

        /// <summary>
        /// Chooses the colouring by source and type. ARGB grids draw their stored colours,
        /// difference surfaces use the cut/fill scheme, and depression surfaces use their stored
        /// discrete or continuous table. Wetting-front and wetness-index grids are grey scale,
        /// watershed and slope use the selected continuous table, aspect uses a hemisphere-specific
        /// grey scale, and haul maps use their stored table. All other types show heights over the
        /// altitude range. The result is stored in the field and also returned.
        /// </summary>
        private WriteableBitmap createAndSetElevationBitmap()
        {
            // With no grid there is nothing to draw, and the cached field is left as it was.
            if (GridLayer == null)
            {
                return null;
            }

            if (SourceColorIsARGBByte)
            {
                _elevationBitmap = BitmapHelpers.CreateBitmapFromARGBByteValues(GridLayer.Grid, GridLayer.NullValue, true);
            }
            else if (SurfaceType == SurfaceType.DifferenceSurface)
            {
                _elevationBitmap = CreateDifferenceBitmap(this);
            }
            else if (SurfaceType == SurfaceType.DepressionSurface)
            {
                // When neither table is usable, no branch runs and the field keeps its previous
                // value, possibly null.
                if (ColorTablesLib.DiscreteColorTablesAreValid(SourceColorTableList))
                {
                    _elevationBitmap = RasterBitmapHelpers.CreateBitmapUsingThematicColors(GridLayer.Grid, GridLayer.NullValue, SourceColorTableList, true);
                }
                else if (SourceContinuousColorTable != null)
                {
                    _elevationBitmap = RasterBitmapHelpers.CreateBitmapUsingContinuousColors(GridLayer.Grid, GridLayer.NullValue, GridLayer.Stats, SourceContinuousColorTable, RasterDataTypes.DOUBLE, true);
                }
            }
            else if (SurfaceType == SurfaceType.WettingFrontSurface)
            {
                _elevationBitmap = CreateGrayscaleBitmap(this);
            }
            else if (SurfaceType == SurfaceType.WatershedSurface)
            {
                _elevationBitmap = CreateContinuousColorBitmap(this);
            }
            else if (SurfaceType == SurfaceType.WetnessIndexSurface)
            {
                _elevationBitmap = CreateGrayscaleBitmap(this);
            }
            else if (SurfaceType == SurfaceType.AspectSurface)
            {
                _elevationBitmap = CreateAspectBitmap(this);
            }
            else if (SurfaceType == SurfaceType.SlopeSurface)
            {
                _elevationBitmap = CreateContinuousColorBitmap(this);
            }
            else if (SurfaceType == SurfaceType.HaulMap)
            {
                _elevationBitmap = RasterBitmapHelpers.CreateBitmapUsingContinuousColors(GridLayer.Grid, GridLayer.NullValue, GridLayer.Stats, SourceContinuousColorTable, RasterDataTypes.DOUBLE, true);
            }
            else
            {
                // If either marker is still unset, no explicit range was chosen and the full data
                // range is used. Once computed, the range is kept for later rebuilds until
                // ScaleElevations resets it.
                if (BitmapAltitudeRangeMin == double.MaxValue
                    || BitmapAltitudeRangeMax == double.MinValue)
                {
                    var stats = new DataStatistics(GridLayer.Grid, GridLayer.NullValue);
                    BitmapAltitudeRangeMin = stats.Minimum;
                    BitmapAltitudeRangeMax = stats.Maximum;
                }
                // Only the minimum and maximum are set on these statistics. They define the height
                // span passed with the selected continuous table.
                var rangeStats = new DataStatistics
                {
                    Minimum = BitmapAltitudeRangeMin,
                    Maximum = BitmapAltitudeRangeMax
                };
                _elevationBitmap = RasterBitmapHelpers.CreateBitmapUsingContinuousColors(GridLayer.Grid, GridLayer.NullValue, rangeStats, ColorTablesLib.SelectedContinuousColorTable(), RasterDataTypes.DOUBLE, true);
            }
            return _elevationBitmap;
        }

        public static WriteableBitmap CreateDifferenceBitmap(ElevationLayerVariables layer)
        {
            // Throws for a null layer. The grid is converted to a raster store and coloured with
            // the cut/fill scheme and the zero band from the shared colour settings.
            if (layer == null)
            {
                throw new ArgumentNullException(nameof(layer));
            }
            var rasterStore = layer.GridLayer.ToRasterStore();
            RasterMorphs.SetContinuousColorTable(rasterStore, ColorSchemeSettings.Instance.CutFillColorScheme, ColorSchemeSettings.Instance.ZeroCutFillRange);
            return RasterBitmapHelpers.Raster2Bitmap(rasterStore, true);
        }

        public static WriteableBitmap CreateContinuousColorBitmap(ElevationLayerVariables layer)
        {
            // Uses the continuous table selected at the time of the call, so the colours follow
            // that global choice.
            RasterStore rasterStore = layer.GridLayer.ToRasterStore();
            rasterStore.ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable();
            return RasterBitmapHelpers.CreateBitmapUsingContinuousColors(rasterStore, true);
        }

        public static WriteableBitmap CreateGrayscaleBitmap(ElevationLayerVariables layer)
        {
            RasterStore rasterStore = layer.GridLayer.ToRasterStore();
            rasterStore.ColorTableList = null;
            rasterStore.ContinuousColorTable = ColorTablesLib.DefaultGreyScaleContinuousColorTable();
            return RasterBitmapHelpers.CreateBitmapUsingContinuousColors(rasterStore, true);
        }

        public static WriteableBitmap CreateAspectBitmap(ElevationLayerVariables layer)
        {
            RasterStore rasterStore = layer.GridLayer.ToRasterStore();
            rasterStore.ColorTableList = null;
            // Any hemisphere marker other than "N" selects the southern table.
            rasterStore.ContinuousColorTable = rasterStore.UTMNS == "N"
                ? ColorTablesLib.GreyScaleAspectContinuousColorTableNorthernHemisphere()
                : ColorTablesLib.GreyScaleAspectContinuousColorTableSouthernHemisphere();
            return RasterBitmapHelpers.CreateBitmapUsingContinuousColors(rasterStore, true);
        }

        public WriteableBitmap CreateElevationBitmap(double altMin, double altMax)
        {
            // Fixes the height span for the default colouring and then rebuilds. The bitmap field
            // is written directly, so this call does not refresh the thumbnail or raise a change
            // notification.
            BitmapAltitudeRangeMin = altMin;
            BitmapAltitudeRangeMax = altMax;
            return createAndSetElevationBitmap();
        }

        public double? GetElevation(System.Windows.Point utmLocation, bool ignoreSelection = true)
        {
            // Returns the height at a UTM point. It returns null when there is no grid, when the
            // point is outside the envelope, when the point is unselected (checked only if
            // ignoreSelection is false), or when the cell under the point holds the null value.
            if (_gridLayer == null)
            {
                return null;
            }
            var envelope = _gridLayer.Envelope;
            double minX = envelope.X;
            double maxX = minX + envelope.Width;
            double minY = envelope.Y;
            double maxY = minY + envelope.Height;
            double inpX = utmLocation.X;
            double inpY = utmLocation.Y;
            // Points exactly on the right or bottom edge pass this test but map to an index equal
            // to the count, so they fail the index check below and return null.
            if (inpX < minX || inpX > maxX || inpY < minY || inpY > maxY)
            {
                return null;
            }
            // GetUpperBound(0)+1 is the length of the first dimension, which is the column index
            // throughout this class.
            int columnCount = _gridLayer.Grid.GetUpperBound(0) + 1;
            int rowCount = _gridLayer.Grid.GetUpperBound(1) + 1;
            // Columns count from the left edge and rows from the top edge, hence 1 minus the
            // fraction in y. Example: envelope X 100, Y 200, 10 by 10 m with 10x10 cells. The
            // point (103.5, 208.2) gives column floor(3.5)=3 and row
            // floor((1-0.82)*10)=floor(1.8)=1.
            int columnIndex = (int)Math.Floor((inpX - minX) / (maxX - minX) * columnCount);
            int rowIndex = (int)Math.Floor((1 - (inpY - minY) / (maxY - minY)) * rowCount);
            if (columnIndex < columnCount && rowIndex < rowCount && columnIndex >= 0 && rowIndex >= 0)
            {
                if (!ignoreSelection)
                {
                    var selection = Selection;
                    if (selection != null)
                    {
                        // Selection bits are laid out row by row: position = row*columns+col. A
                        // mask shorter than the grid lets cells past its end through as selected.
                        var position = rowIndex * columnCount + columnIndex;
                        if (position < selection.Length
                            && !selection[position])
                        {
                            return null;
                        }
                    }
                }

                // The cell under the point must hold data. The value returned comes from
                // RasterMorphs.GetRasterValueClosestTriangle at the exact point, not from this
                // cell's stored value.
                if (_gridLayer.Grid[columnIndex, rowIndex] != _gridLayer.NullValue)
                {
                    return RasterMorphs.GetRasterValueClosestTriangle(_gridLayer.Grid, envelope, _gridLayer.PixelSize, _gridLayer.NullValue, inpX, inpY, null);
                }
            }
            return null;
        }

        public bool IsPointSelected(System.Windows.Point location)
        {
            // With no selection every point counts as selected. Points outside the envelope, or
            // past the end of the mask, count as unselected.
            if (_gridLayer == null)
            {
                return false;
            }
            if (Selection == null)
            {
                return true;
            }
            var envelope = _gridLayer.Envelope;
            double minX = envelope.X;
            double maxX = minX + envelope.Width;
            double minY = envelope.Y;
            double maxY = minY + envelope.Height;
            double inpX = location.X;
            double inpY = location.Y;
            if (inpX < minX || inpX > maxX || inpY < minY || inpY > maxY)
            {
                return false;
            }
            int columnCount = _gridLayer.Grid.GetUpperBound(0) + 1;
            int rowCount = _gridLayer.Grid.GetUpperBound(1) + 1;
            int columnIndex = (int)Math.Floor((inpX - minX) / (maxX - minX) * columnCount);
            int rowIndex = (int)Math.Floor((1 - (inpY - minY) / (maxY - minY)) * rowCount);
            if (columnIndex < columnCount && rowIndex < rowCount)
            {
                var selection = Selection;
                if (selection != null)
                {
                    var position = rowIndex * columnCount + columnIndex;
                    if (position < selection.Length)
                    {
                        return selection[position];
                    }
                }
            }
            return false;
        }

        public bool IsPointSelected(int col, int row)
        {
            // Grid-index form of the selection test, used per cell by the offset, tip and warp
            // edits. Indices outside the grid count as unselected.
            if (_gridLayer == null)
            {
                return false;
            }
            if (Selection == null)
            {
                return true;
            }

            int columnCount = _gridLayer.Grid.GetUpperBound(0) + 1;
            int rowCount = _gridLayer.Grid.GetUpperBound(1) + 1;
            if (col < 0 || col >= columnCount
                || row < 0 || row >= rowCount)
            {
                return false;
            }
            var selection = Selection;
            if (selection != null)
            {
                var position = row * columnCount + col;
                if (position < selection.Length)
                {
                    return selection[position];
                }
            }
            return false;
        }

        public static double? GetElevation(SerializableGridLayer layer, System.Windows.Point location)
        {
            // Unlike the instance lookup, this returns the stored value of the cell under the
            // point, with no interpolation and no selection check.
            var envelope = layer.Envelope;
            double minX = envelope.X;
            double maxX = minX + envelope.Width;
            double minY = envelope.Y;
            double maxY = minY + envelope.Height;
            double inpX = location.X;
            double inpY = location.Y;
            if (inpX < minX || inpX > maxX || inpY < minY || inpY > maxY)
            {
                return null;
            }

            int columnCount = layer.Grid.GetUpperBound(0) + 1;
            int rowCount = layer.Grid.GetUpperBound(1) + 1;
            int columnIndex = (int)Math.Floor((inpX - minX) / (maxX - minX) * columnCount);
            int rowIndex = (int)Math.Floor((1 - (inpY - minY) / (maxY - minY)) * rowCount);
            if (columnIndex < columnCount && rowIndex < rowCount)
            {
                var retVal = layer.Grid[columnIndex, rowIndex];
                if (retVal != layer.NullValue)
                {
                    return retVal;
                }
            }
            return null;
        }

        #region Selection handling

        /// <summary>
        /// Key under which the selection mask is kept in the base class's Attachments.
        /// </summary>
        public static string SELECTION_ATTACHMENT_KEY = "selection";
        /// <summary>
        /// Mask of selected cells, one bit per cell in row-major order; null means everything is
        /// selected. The GridLayer setter clears it when the grid shape changes.
        /// </summary>
        [XmlIgnore]
        public BitArray Selection
        {
            get
            {
                Attachments.TryGetValue(SELECTION_ATTACHMENT_KEY, out object attachment);
                return attachment as BitArray;
            }
            set
            {
                // Removing first makes an assignment replace any old mask. Assigning null leaves
                // no entry, which the getter reads back as null.
                Attachments.Remove(SELECTION_ATTACHMENT_KEY);
                if (value != null)
                {
                    var selection = value;
                    Attachments.Add(SELECTION_ATTACHMENT_KEY, selection);
                }
            }
        }

        public BitArray GetSelectionState()
        {
            // Returns a copy made with the BitArray copy constructor, so the caller holds a
            // snapshot that later changes to the live mask do not affect. Returns null when there
            // is no selection.
            Attachments.TryGetValue(SELECTION_ATTACHMENT_KEY, out object attachment);
            var serializableSelection = attachment as BitArray;
            if (serializableSelection != null)
            {
                serializableSelection = new BitArray(serializableSelection);
            }
            return serializableSelection;
        }

        #endregion Selection handling

        public bool Merge(ElevationLayerVariables sourceLayer)
        {
            // MergeGrids returns a grid only when it had to build a larger one. When this layer
            // already covers the source, the existing grid is overwritten in place and this method
            // returns false.
            var mergedGrid = MergeGrids(sourceLayer.GridLayer, GridLayer);
            if (mergedGrid != null)
            {
                GridLayer = mergedGrid;
                return true;
            }
            return false;
        }

        public bool Merge(SerializableGridLayer sourceLayer)
        {
            var mergedGrid = MergeGrids(sourceLayer, GridLayer);
            if (mergedGrid != null)
            {
                GridLayer = mergedGrid;
                return true;
            }
            return false;
        }

        public bool Clear(ElevationLayerVariables maskLayer)
        {
            // Returns true when clearing left this layer with no data cells.
            return ClearGrid(maskLayer.GridLayer, this);
        }

        public static bool MergeGrids(ElevationLayerVariables source, ElevationLayerVariables target)
        {
            var mergedGrid = MergeGrids(source.GridLayer, target.GridLayer);
            if (mergedGrid != null)
            {
                target.GridLayer = mergedGrid;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes source heights over target heights wherever the source has data. If the target
        /// envelope contains the source envelope, the target's own grid is written in place and
        /// null is returned. Otherwise a new grid over the union of both envelopes is filled and
        /// returned, using the target's cell size, null value and UTM zone.
        /// </summary>
        public static SerializableGridLayer MergeGrids(SerializableGridLayer source, SerializableGridLayer target)
        {
            var targetEnvelope = target.Envelope;
            var sourceEnvelope = source.Envelope;
            SerializableGridLayer mergedSerializableLayer = null;
            System.Windows.Rect outputEnvelope;
            int outputColumns, outputRows;

            bool newGrid = false;
            if (targetEnvelope.Contains(sourceEnvelope))
            {
                mergedSerializableLayer = target;
                outputEnvelope = targetEnvelope;
                outputColumns = target.Grid.GetLength(0);
                outputRows = target.Grid.GetLength(1);
                mergedSerializableLayer.Grid = mergedSerializableLayer.Grid; //Causes a recalc of the GridSum
            }
            else
            {
                double minX = Math.Min(sourceEnvelope.X, targetEnvelope.X);
                double minY = Math.Min(sourceEnvelope.Y, targetEnvelope.Y);
                double maxX = Math.Max(sourceEnvelope.X + sourceEnvelope.Width, targetEnvelope.X + targetEnvelope.Width);
                double maxY = Math.Max(sourceEnvelope.Y + sourceEnvelope.Height, targetEnvelope.Y + targetEnvelope.Height);
                // The union is rounded up to whole target cells, so the new envelope can reach
                // past both inputs at the right and top. Example: a union width of 10.5 m at 2 m
                // cells gives 6 columns and a 12 m wide envelope.
                outputColumns = (int)Math.Ceiling((maxX - minX) / target.PixelSize);
                outputRows = (int)Math.Ceiling((maxY - minY) / target.PixelSize);
                outputEnvelope = new System.Windows.Rect(minX, minY, outputColumns * target.PixelSize, outputRows * target.PixelSize);
                var newRasterStore = new RasterStore
                {
                    Envelope = outputEnvelope,
                    NullValue = target.NullValue,
                    UTMNS = target.UtmNS,
                    UTMZone = target.UtmZone
                };
                // The grid starts full of zeros, but the loop below writes every cell of a new
                // grid.
                newRasterStore.SetGrid(new double[outputColumns, outputRows]);
                mergedSerializableLayer = newRasterStore.ToSerializableGridLayer();
                newGrid = true;
            }

            var g = mergedSerializableLayer.Grid;
            // Rows run in parallel. Each iteration writes only the cells of its own row, so no
            // lock is needed.
            Parallel.For(0, outputRows, row =>
            {
                for (int col = 0; col < outputColumns; col++)
                {
                    // Each output cell is mapped to a UTM position and sampled there, so the two
                    // grids need not share alignment or cell size.
                    var stationUtm = RasterMorphs.GridPoint2UTM(g, outputEnvelope, col, row);
                    double val;
                    var sourceValue = RasterMorphs.GetRasterValue(source.Grid, sourceEnvelope, source.NullValue, stationUtm.X, stationUtm.Y);
                    // A new grid falls back to the target's value at that position. An in-place
                    // merge only overwrites cells where the source has data.
                    if (newGrid)
                    {
                        if (sourceValue != source.NullValue)
                        {
                            val = sourceValue;
                        }
                        else
                        {
                            val = RasterMorphs.GetRasterValue(target.Grid, targetEnvelope, target.NullValue, stationUtm.X, stationUtm.Y);
                        }
                        g[col, row] = val;
                    }
                    else
                    {
                        if (sourceValue != source.NullValue)
                        {
                            g[col, row] = sourceValue;
                        }
                    }
                }
            });

            if (!newGrid)
            {
                // Reassigning the grid after the in-place writes lets the layer refresh the values
                // it derives from the grid.
                mergedSerializableLayer.Grid = g;
            }

            if (newGrid)
            {
                return mergedSerializableLayer;
            }
            return null;
        }

        public static bool ClearGrid(SerializableGridLayer mask, ElevationLayerVariables target)
        {
            // Sets to null every target cell whose position has data in the mask, then reports
            // whether the target has no data left.
            var sourceEnvelope = mask.Envelope;
            var targetSerializableGridLayer = target.GridLayer;
            var outputEnvelope = targetSerializableGridLayer.Envelope;
            double outputNullValue = targetSerializableGridLayer.NullValue;
            var grid = targetSerializableGridLayer.Grid;
            int outputColumns = grid.GetLength(0);
            int outputRows = grid.GetLength(1);
            var maskGrid = mask.Grid;
            bool isEmpty = true;
            int minNotNullCol = int.MaxValue;
            int maxNotNullCol = int.MinValue;
            int minNotNullRow = int.MaxValue;
            int maxNotNullRow = int.MinValue;
            // Rows run in parallel, so the shared empty flag is updated under this lock.
            object lockObject = new object();
            Parallel.For(0, outputRows, row =>
            {
                for (int col = 0; col < outputColumns; col++)
                {
                    var stationUtm = RasterMorphs.GridPoint2UTM(grid, outputEnvelope, col, row);
                    var maskValue = RasterMorphs.GetRasterValue(maskGrid, sourceEnvelope, mask.NullValue, stationUtm.X, stationUtm.Y);
                    if (maskValue != mask.NullValue)
                    {
                        grid[col, row] = outputNullValue;
                    }
                    else
                    {
                        if (grid[col, row] != outputNullValue)
                        {
                            lock (lockObject)
                            {
                                if (col < minNotNullCol)
                                {
                                    minNotNullCol = col;
                                }
                                if (row < minNotNullRow)
                                {
                                    minNotNullRow = row;
                                }
                                if (col > maxNotNullCol)
                                {
                                    maxNotNullCol = col;
                                }
                                if (row > maxNotNullRow)
                                {
                                    maxNotNullRow = row;
                                }
                                isEmpty = false;
                            }
                        }
                    }
                }
            });

            // This self-assignment after the in-place edits lets the layer refresh values derived
            // from the grid.
            targetSerializableGridLayer.Grid = targetSerializableGridLayer.Grid;

            if (isEmpty)
            {
                return true;
            }

            return false;
        }

        public static SerializableGridLayer ClipMargins(SerializableGridLayer gridLayer, int firstCol, int lastCol, int firstRow, int lastRow)
        {
            // Cuts out the inclusive column range firstCol..lastCol and row range
            // firstRow..lastRow (rows counted from the top) as a new grid with a matching
            // envelope. An empty range returns null.
            var grid = gridLayer.Grid;
            var gridColumns = grid.GetLength(0);
            var gridRows = grid.GetLength(1);
            double pixelSize = gridLayer.PixelSize;
            var outputColumns = lastCol - firstCol + 1;
            var outputRows = lastRow - firstRow + 1;
            if (outputColumns <= 0 || outputRows <= 0)
            {
                return null;
            }
            var outputGrid = new double[outputColumns, outputRows];
            for (int row = 0; row < outputColumns; row++)
            {
                for (int col = 0; col < outputRows; col++)
                {
                    outputGrid[row, col] = grid[row + firstCol, col + firstRow];
                }
            }

            // Create new envelope
            double outEnvWidth = outputColumns * pixelSize;
            double outEnvHeight = outputRows * pixelSize;
            // The new left edge moves right by firstCol cells, and the new bottom edge is found
            // from the old top edge. Example: envelope Y 0, height 100, 1 m cells, rows 10..19.
            // That gives 10 rows and a bottom of 0+100-10-10 = 80, so the clip spans 80..90, the
            // 11th to 20th rows from the top.
            double outEnvMinX = gridLayer.Envelope.X + firstCol * pixelSize;
            double outEnvMinY = gridLayer.Envelope.Y + gridLayer.Envelope.Height - firstRow * pixelSize - outEnvHeight;
            var outputEnvelope = new System.Windows.Rect(outEnvMinX, outEnvMinY, outEnvWidth, outEnvHeight);

            var newRasterStore = new RasterStore()
            {
                Envelope = outputEnvelope,
                NullValue = gridLayer.NullValue,
                UTMNS = gridLayer.UtmNS,
                UTMZone = gridLayer.UtmZone
            };
            newRasterStore.SetGrid(outputGrid);
            var mergedSerializableLayer = newRasterStore.ToSerializableGridLayer();
            return mergedSerializableLayer;
        }

        public SerializableGridLayer GetGridState()
        {
            // Builds a new SerializableGridLayer object from the current grid, envelope, null
            // value and UTM zone.
            var rasterStore = new RasterStore()
            {
                Envelope = GridLayer.Envelope,
                NullValue = GridLayer.NullValue,
                UTMNS = GridLayer.UtmNS,
                UTMZone = GridLayer.UtmZone
            };
            rasterStore.SetGrid(GridLayer.Grid);
            return rasterStore.ToSerializableGridLayer();
        }

        public override string ToString()
        {
            return DisplayName;
        }

        public static System.Windows.Rect GetExtent(IReadOnlyList<ElevationLayerVariables> list)
        {
            // Union of the grid envelopes. A null or empty list gives an empty Rect at the origin,
            // and a single layer gives its own envelope.
            if (list == null || list.Count == 0)
            {
                return new System.Windows.Rect();
            }

            var firstLayer = list[0];
            if (list.Count == 1)
            {
                return firstLayer.GridLayer.Envelope;
            }

            double minX = firstLayer.GridLayer.Envelope.X;
            double minY = firstLayer.GridLayer.Envelope.Y;
            double maxX = firstLayer.GridLayer.Envelope.X + firstLayer.GridLayer.Envelope.Width;
            double maxY = firstLayer.GridLayer.Envelope.Y + firstLayer.GridLayer.Envelope.Height;
            for (int i = 1; i < list.Count; i++)
            {
                var rect = list[i].GridLayer.Envelope;
                if (rect.X < minX)
                {
                    minX = rect.X;
                }
                if (rect.Y < minY)
                {
                    minY = rect.Y;
                }
                if (rect.X + rect.Width > maxX)
                {
                    maxX = rect.X + rect.Width;
                }
                if (rect.Y + rect.Height > maxY)
                {
                    maxY = rect.Y + rect.Height;
                }
            }

            return new System.Windows.Rect(minX, minY, maxX - minX, maxY - minY);
        }

        public static System.Windows.Rect GetExtent(List<SerializableGridLayer> list)
        {
            // Same union, for bare grid layers.
            if (list == null || list.Count == 0)
            {
                return new System.Windows.Rect();
            }

            var firstLayer = list[0];
            if (list.Count == 1)
            {
                return firstLayer.Envelope;
            }

            double minX = firstLayer.Envelope.X;
            double minY = firstLayer.Envelope.Y;
            double maxX = firstLayer.Envelope.X + firstLayer.Envelope.Width;
            double maxY = firstLayer.Envelope.Y + firstLayer.Envelope.Height;
            for (int i = 1; i < list.Count; i++)
            {
                var rect = list[i].Envelope;
                if (rect.X < minX)
                {
                    minX = rect.X;
                }
                if (rect.Y < minY)
                {
                    minY = rect.Y;
                }
                if (rect.X + rect.Width > maxX)
                {
                    maxX = rect.X + rect.Width;
                }
                if (rect.Y + rect.Height > maxY)
                {
                    maxY = rect.Y + rect.Height;
                }
            }

            return new System.Windows.Rect(minX, minY, maxX - minX, maxY - minY);
        }

        public static ElevationLayerVariables CreateDifferenceLayer(IReadOnlyList<ElevationLayerVariables> list1, IReadOnlyList<ElevationLayerVariables> list2, out SerializableGridLayer combinedSourcesGridLayer)
        {
            // Builds list1 minus list2 over the union of list1's envelopes, at the cell size of
            // the first list1 layer. It also returns the list2 heights used, clipped to the cells
            // where both lists have data. Returns null when either list is empty or when no cell
            // has data in both.
            combinedSourcesGridLayer = null;
            if (list1 == null || list2 == null || list1.Count == 0 || list2.Count == 0)
            {
                return null;
            }
            var layer1 = list1[0];
            var extent = GetExtent(list1);
            double cellSize = layer1.GridLayer.PixelSize;
            // The cell counts are rounded up, and the extent is widened to match whole cells.
            var columns = (int)Math.Ceiling(extent.Width / cellSize);
            var rows = (int)Math.Ceiling(extent.Height / cellSize);
            extent = new System.Windows.Rect(extent.X, extent.Y, columns * cellSize, rows * cellSize);
            var outGrid = new double[columns, rows];
            var clippedDesignsGrid = new double[columns, rows];

            double cellSizeHalf = cellSize / 2d;

            double nullValue = layer1.GridLayer.NullValue;
            int minNotNullCol = int.MaxValue;
            int maxNotNullCol = int.MinValue;
            int minNotNullRow = int.MaxValue;
            int maxNotNullRow = int.MinValue;
            bool isEmpty = true;
            object lockObject = new object();

            Parallel.For(0, rows, row =>
            {
                for (int col = 0; col < columns; col++)
                {
                    // Every cell of the clipped grid starts null and receives the list2 height
                    // only where a difference is produced.
                    clippedDesignsGrid[col, row] = nullValue;

                    // Cell centres: x is measured from the left edge and y down from the top edge,
                    // matching row 0 at the top. Example: extent X 0, Y 0, height 10 with 1 m
                    // cells; column 2, row 0 samples (2.5, 9.5).
                    var point = new System.Windows.Point(extent.X + col * cellSize + cellSizeHalf,
                        extent.Y + extent.Height - row * cellSize - cellSizeHalf);
                    var value = nullValue;
                    // The first layer in each list with data at the point wins, so list order sets
                    // priority where layers overlap. list2 is only queried where list1 has data.
                    var list1Elevation = GetElevation(list1, point);
                    if (list1Elevation != null)
                    {
                        var list2Elevation = GetElevation(list2, point);
                        if (list2Elevation != null)
                        {
                            value = list1Elevation.Value - (double)list2Elevation;
                            // The empty flag is shared by all rows, so it is written under the
                            // lock.
                            lock (lockObject)
                            {
                                if (col < minNotNullCol)
                                {
                                    minNotNullCol = col;
                                }
                                if (row < minNotNullRow)
                                {
                                    minNotNullRow = row;
                                }
                                if (col > maxNotNullCol)
                                {
                                    maxNotNullCol = col;
                                }
                                if (row > maxNotNullRow)
                                {
                                    maxNotNullRow = row;
                                }
                                isEmpty = false;
                            }

                            clippedDesignsGrid[col, row] = (double)list2Elevation;
                        }
                    }

                    outGrid[col, row] = value;
                }
            });

            if (isEmpty)
            {
                return null;
            }

            var outputSerializableGridLayer = new RasterStoreFast()
            {
                Envelope = extent,
                NullValue = layer1.GridLayer.NullValue,
                UTMNS = layer1.GridLayer.UtmNS,
                UTMZone = layer1.GridLayer.UtmZone,
                Grid = outGrid
            }.ToSerializableGridLayer();
            // The result is an unselected difference surface at opacity 100 with units METERS.
            var outputLayer = new ElevationLayerVariables(false, 100, outputSerializableGridLayer)
            {
                DataUnits = "METERS",
                SurfaceType = SurfaceType.DifferenceSurface
            };

            var clippedDesignsLayer = new RasterStoreFast()
            {
                Envelope = extent,
                NullValue = layer1.GridLayer.NullValue,
                UTMNS = layer1.GridLayer.UtmNS,
                UTMZone = layer1.GridLayer.UtmZone,
                Grid = clippedDesignsGrid
            };
            combinedSourcesGridLayer = clippedDesignsLayer.ToSerializableGridLayer();

            return outputLayer;
        }

        public static ElevationLayerVariables CreateDifferenceLayer(ElevationLayerVariables designLayer, IReadOnlyList<ElevationLayerVariables> sourcesList, out SerializableGridLayer clippedSourceGridLayer)
        {
            // Uses the design grid itself as the output lattice, so the design is not resampled.
            // Each design cell with data is reduced by the first source layer that has data at its
            // centre. Unlike the list form, a result with no overlap is still returned, full of
            // null values.
            clippedSourceGridLayer = null;

            if (designLayer == null || sourcesList == null || sourcesList.Count == 0)
            {
                return null;
            }

            var designSurface = designLayer;
            var extent = designLayer.GridLayer.Envelope;
            double cellSize = designSurface.GridLayer.PixelSize;
            var columns = designLayer.GridLayer.Grid.GetLength(0);
            var rows = designLayer.GridLayer.Grid.GetLength(1);
            var outGrid = new double[columns, rows];
            var clippedSourceGrid = new double[columns, rows];

            double[,] designLayerGrid = designLayer.GridLayer.Grid;

            double cellSizeHalf = cellSize / 2d;

            double nullValue = designSurface.GridLayer.NullValue;
            object lockObject = new object();

            Parallel.For(0, rows, row =>
            {
                for (int col = 0; col < columns; col++)
                {
                    clippedSourceGrid[col, row] = nullValue;

                    var point = new System.Windows.Point(extent.X + col * cellSize + cellSizeHalf,
                        extent.Y + extent.Height - row * cellSize - cellSizeHalf);
                    var value = nullValue;
                    var designElevation = designLayerGrid[col, row];
                    if (designElevation != nullValue)
                    {
                        // Sources are read through the instance lookup, which ignores selection by
                        // default and interpolates. Design cells are read straight from the array.
                        var sourceElevation = GetElevation(sourcesList, point);
                        if (sourceElevation != null)
                        {
                            value = designElevation - (double)sourceElevation;
                            clippedSourceGrid[col, row] = (double)sourceElevation;
                        }
                    }

                    outGrid[col, row] = value;
                }
            });

            var outputRasterStore = new RasterStore()
            {
                Envelope = extent,
                NullValue = designSurface.GridLayer.NullValue,
                UTMNS = designSurface.GridLayer.UtmNS,
                UTMZone = designSurface.GridLayer.UtmZone
            };
            outputRasterStore.SetGrid(outGrid);
            var outputSerializableGridLayer = outputRasterStore.ToSerializableGridLayer();
            var outputLayer = new ElevationLayerVariables(false, 100, outputSerializableGridLayer)
            {
                DataUnits = "METERS",
                SurfaceType = SurfaceType.DifferenceSurface
            };


            var clippedSourceLayer = new RasterStore()
            {
                Envelope = extent,
                NullValue = designSurface.GridLayer.NullValue,
                UTMNS = designSurface.GridLayer.UtmNS,
                UTMZone = designSurface.GridLayer.UtmZone
            };
            clippedSourceLayer.SetGrid(clippedSourceGrid);

            clippedSourceGridLayer = clippedSourceLayer.ToSerializableGridLayer();
            return outputLayer;
        }

        public static SerializableGridLayer CreateSerializableGridLayer(SerializableGridLayer paramsSource, System.Windows.Rect extent)
        {
            // Builds an all-null grid over the extent, rounded up to whole cells of the source's
            // pixel size, copying the source's null value and UTM zone.
            var pixelSize = paramsSource.PixelSize;
            var columns = (int)Math.Ceiling(extent.Width / pixelSize);
            var rows = (int)Math.Ceiling(extent.Height / pixelSize);
            extent = new System.Windows.Rect(extent.X, extent.Y, columns * pixelSize, rows * pixelSize);
            var output = new RasterStore()
            {
                Envelope = extent,
                NullValue = paramsSource.NullValue,
                UTMNS = paramsSource.UtmNS,
                UTMZone = paramsSource.UtmZone
            };
            var nullValue = paramsSource.NullValue;
            var outGrid = new double[columns, rows];
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    outGrid[col, row] = nullValue;
                }
            }
            output.SetGrid(outGrid);
            return output.ToSerializableGridLayer();
        }

        public static double? GetElevation(IEnumerable<ElevationLayerVariables> layers, System.Windows.Point point)
        {
            // Returns the first non-null height in enumeration order, so earlier layers hide later
            // ones; null when no layer has data there. Selection is ignored.
            foreach (var layer in layers)
            {
                var result = layer.GetElevation(point);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        public static double? GetElevation(IEnumerable<SerializableGridLayer> layers, System.Windows.Point point)
        {
            // Stored-cell variant for bare grid layers, with the same first-wins order.
            foreach (var layer in layers)
            {
                var result = GetElevation(layer, point);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        public static ElevationLayerVariables CombineSurfaces(List<ElevationLayerVariables> layers)
        {
            // Flattens the layers into one surface. The grid comes from CombineToRaster, the type
            // from CombineSurfaceTypes, and the units are METERS.
            if (layers == null || layers.Count == 0)
            {
                return null;
            }
            var outputRasterStore = CombineToRaster(layers);
            var outputSerializableGridLayer = outputRasterStore.ToSerializableGridLayer();
            return new ElevationLayerVariables(false, 100, outputSerializableGridLayer)
            {
                DataUnits = "METERS",
                SurfaceType = CombineSurfaceTypes(layers)
            };
        }

        public static RasterStoreFast CombineToRaster(List<ElevationLayerVariables> layers)
        {
            // Resamples all layers onto one grid over their combined extent, at the first layer's
            // cell size and null value. At each cell centre it takes the height of the first layer
            // with data. When the list mixes difference surfaces with real surfaces, the
            // difference surfaces are applied in a second pass as offsets instead.
            if (layers == null || layers.Count == 0)
            {
                return null;
            }
            var extent = GetExtent(layers);
            var layer1 = layers[0].GridLayer;
            double cellSize = layer1.PixelSize;
            double cellSizeHalf = cellSize / 2d;
            var columns = (int)Math.Ceiling(extent.Width / cellSize);
            var rows = (int)Math.Ceiling(extent.Height / cellSize);
            extent = new System.Windows.Rect(extent.X, extent.Y, columns * cellSize, rows * cellSize);
            var grid = new double[columns, rows];

            var nullValue = layer1.NullValue;
            // IsRealSurface comes from the base class. Both kinds must be present for the two-pass
            // mode.
            var mergingDesigns = layers.Any(L => L.SurfaceType == SurfaceType.DifferenceSurface) &&
                        layers.Any(L => L.IsRealSurface);

            var firstPassLayers = layers;
            if (mergingDesigns)
            {
                //First pass is all original surfaces
                firstPassLayers = layers.Where(L => L.SurfaceType != SurfaceType.DifferenceSurface).ToList();
            }

            // Rows run in parallel, and each iteration writes only its own row.
            Parallel.For(0, rows, row =>
            {
                for (int col = 0; col < columns; col++)
                {
                    var point = new System.Windows.Point(extent.X + col * cellSize + cellSizeHalf,
                        extent.Y + extent.Height - row * cellSize - cellSizeHalf);
                    var elevation = GetElevation(firstPassLayers, point);
                    grid[col, row] = elevation != null ? (double)elevation : nullValue;
                }
            });

            // Second pass: the first difference layer with data gives an offset. It is added only
            // where the base grid has data and the offset is non-zero. Example: base 100.0 and
            // difference -1.5 give 98.5; a difference over a null base cell is dropped.
            if (mergingDesigns)
            {
                var secondPassLayers = layers.Where(L => L.SurfaceType == SurfaceType.DifferenceSurface).ToList();
                var diffGrid = new double[columns, rows];

                Parallel.For(0, rows, row =>
                {
                    for (int col = 0; col < columns; col++)
                    {
                        var point = new System.Windows.Point(extent.X + col * cellSize + cellSizeHalf,
                            extent.Y + extent.Height - row * cellSize - cellSizeHalf);
                        var elevation = GetElevation(secondPassLayers, point);
                        diffGrid[col, row] = elevation != null ? (double)elevation : nullValue;
                    }
                });

                Parallel.For(0, rows, row =>
                {
                    for (int col = 0; col < columns; col++)
                    {
                        var diffValue = diffGrid[col, row];
                        if (grid[col, row] != nullValue
                            && diffValue != nullValue
                            && diffValue != 0)
                        {
                            grid[col, row] += diffValue;
                        }
                    }
                });
            }

            var outputRasterStore = new RasterStoreFast()
            {
                Envelope = extent,
                NullValue = nullValue,
                UTMNS = layer1.UtmNS,
                UTMZone = layer1.UtmZone,
                Grid = grid
            };

            return outputRasterStore;
        }

        public static string GetStatisticsText(ElevationLayerVariables differenceLayer, ElevationLayerVariables combinedDesignsLayer, ElevationLayerVariables combinedOriginalsLayer, 
            double? compactionRatio, double? importExport = null, string delimiter = null, bool showUnits = true)
        {
            // Joins four parts into one report: cut/fill figures from the difference layer, a
            // comparison of the combined original and design grids, the maximum slope of a plane
            // fitted to the designs, and the cut/fill distribution table.
            var differenceStatsText = CalculateCutFillStats(differenceLayer.GridLayer, compactionRatio, importExport, delimiter, showUnits);
            var statsText = CalculateNewSurfaceDifferencesStats(combinedOriginalsLayer.GridLayer, combinedDesignsLayer.GridLayer, delimiter, showUnits);
            var distributionTable = GetZeroCenteredLayerDistributionTable(differenceLayer.GridLayer, delimiter, showUnits);
            var slopeText = string.Empty;
            var planeCoeffs = combinedDesignsLayer.FitPlane();
            if (planeCoeffs != null)
            {
                var maxSlopeAngle = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(planeCoeffs);
                // Brings the bearing into 0..360 with one correction step; for example, -30
                // becomes 330.
                if (maxSlopeAngle < 0)
                {
                    maxSlopeAngle += 360;
                }
                else if (maxSlopeAngle > 360)
                {
                    maxSlopeAngle -= 360;
                }

                var maxSlope = PlaneCalcs.CalculatePercentSlopeAlongBearing(planeCoeffs, maxSlopeAngle);
                // NaN for the primary and secondary values makes FormatSlopeStats print only the
                // maximum-slope lines.
                slopeText = FormatSlopeStats(Double.NaN, Double.NaN, Double.NaN, Double.NaN, maxSlopeAngle, maxSlope, delimiter, showUnits);
            }

            // Append all the results into text and create report
            var stats = new StringBuilder();
            stats.AppendLine(differenceStatsText);
            stats.AppendLine(statsText);
            stats.Append(slopeText);
            stats.AppendLine();
            stats.AppendLine(distributionTable);
            return stats.ToString();
        }

        public static string CalculateCutFillStats(SerializableGridLayer gridLayer, double? compactionRatio, 
            double? importExport, 
            string delimiter = null, bool showUnits = true)
        {
            // Negative cells count as cut and positive cells as fill; zero cells add only to the
            // total area. Volumes keep their sign here, so the cut volume stays negative until
            // CompileEarthWorksDetails takes its absolute value.
            delimiter = delimiter ?? string.Empty;
            double totalCutVolume = 0.0;
            double totalCutArea = 0.0;
            double totalFillVolume = 0.0;
            double totalFillArea = 0.0;
            double totalArea = 0.0;
            // Equals PixelSize squared. For 2 m cells, 200*200/10000 = 4 square metres per cell.
            double cellArea = gridLayer.PixelSize * 100 * (gridLayer.PixelSize * 100) / 10000;
            double nullValue = gridLayer.NullValue;
            var grid = gridLayer.Grid;
            var rows = grid.GetLength(0);
            var columns = grid.GetLength(1);
            double maxCut = 0;
            double maxFill = 0;
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    if (grid[row, col] != nullValue)
                    {
                        totalArea += cellArea;

                        if (grid[row, col] < 0)
                        {
                            totalCutArea += cellArea;
                            totalCutVolume += cellArea * grid[row, col];
                            if (grid[row, col] < maxCut)
                            {
                                maxCut = grid[row, col];
                            }
                        }
                        else if (grid[row, col] > 0)
                        {
                            totalFillArea += cellArea;
                            totalFillVolume += cellArea * grid[row, col];
                            if (grid[row, col] > maxFill)
                            {
                                maxFill = grid[row, col];
                            }
                        }
                    }
                }
            }
            maxCut = -1 * maxCut; // It is much more natural for users to see the maximum of the cut data as a positive number

            //Haul calcs if treat as if whole selection is a design
            double? averageHaulMeters = null;
            // Ratio of the cut and fill volume magnitudes. A haul estimate is only attempted when
            // both volumes exceed 0.1 and the ratio lies strictly between 0.5 and 2. Example: cut
            // -300 and fill 250 give 1.2, so hauls are estimated; cut -600 and fill 250 give 2.4,
            // and no haul line is reported.
            var cutFillRatio = Math.Abs(totalCutVolume) / totalFillVolume;
            if (totalFillVolume > 0.1 && Math.Abs(totalCutVolume) > 0.1 && cutFillRatio > 0.5 && cutFillRatio < 2)
            {
                double averageDepthDifference;
                try
                {
                    var haulTrips = Haul.EstimateJJHauls(gridLayer.ToRasterStore(), null, cutFillRatio, out averageDepthDifference);
                    averageHaulMeters = Haul.AverageDistancePerCubicMeter(haulTrips);
                }
                catch (Exception e)
                {
                    // A failed haul estimate is reported to telemetry, and the report is produced
                    // without the haul line.
                    TrackException(e, additionalDetails: new (string, object)[] { ("Feature", "Haul") });
                }
            }

            return CompileEarthWorksDetails(compactionRatio, importExport, delimiter, showUnits, totalCutVolume, totalCutArea, totalFillVolume, totalFillArea, totalArea, 
                maxCut, maxFill, true, averageHaulMeters);
        }

        public static string CompileEarthWorksDetails(double? compactionRatio, double? importExport, string delimiter, bool showUnits, 
            double totalCutVolume, double totalCutArea, double totalFillVolume, double totalFillArea, double totalArea, double? maxCut = null, double? maxFill = null,
            bool heading = true, double? averageHaulMeters = null)
        {
            // Formats earthworks figures given in metres, square metres and cubic metres into the
            // user's chosen units. Each input is converted once here, and unit suffixes are
            // dropped when showUnits is false.
            var importExportChosenUnits = importExport?.CubicMeters2ChosenVolumeUnits();

            var uncompactedLabel = NGettext.Wpf.Translation._("of uncompacted");
            var compactedLabel = NGettext.Wpf.Translation._("of compacted");

            totalCutVolume = Math.Abs(totalCutVolume);// Convert the cut volume to positive numbers for clarity to the user

            var totalAreaChosenUnits = totalArea.SquareMeters2ChosenAreaUnits();
            var totalCutAreaChosenUnits = totalCutArea.SquareMeters2ChosenAreaUnits();
            var totalFillAreaChosenUnits = totalFillArea.SquareMeters2ChosenAreaUnits();
            var totalCutVolumeChosenUnits = totalCutVolume.CubicMeters2ChosenVolumeUnits();
            var totalFillVolumeChosenUnits = totalFillVolume.CubicMeters2ChosenVolumeUnits();

            var areaUnits = showUnits ? " " + Units.CurrentAreaUnitAbbreviation() : string.Empty;
            var volumeUnits = showUnits ? " " + Units.CurrentSolidVolumeUnitAbbreviation() : string.Empty;
            // Cut volumes are labelled uncompacted and fill volumes compacted, matching the
            // wording of the cut/fill ratio.
            var cutVolumeUnits = (showUnits ? " " + Units.CurrentSolidVolumeUnitAbbreviation() : string.Empty) + " " + uncompactedLabel;
            var fillVolumeUnits = (showUnits ? " " + Units.CurrentSolidVolumeUnitAbbreviation() : string.Empty) + " " + compactedLabel;
            var depthUnits = showUnits ? " " + Units.CurrentLengthUnitAbbreviation() : string.Empty;

            var sb = new StringBuilder();

            // Each stat is one line: the name, a colon, then the delimiter before the value, so a
            // delimiter such as a tab separates label and value.
            void addStat(string name, string valueAndUnits)
            {
                sb.AppendLine(name + ": " + delimiter + valueAndUnits);
            }

            if (heading)
            {
                var headingText = NGettext.Wpf.Translation._("Earth works details");
                sb.AppendLine(headingText);
                // Underlines the heading with '=' repeated to its length.
                sb.Append('=', headingText.Length).AppendLine();
            }

            var cutVolumePerArea = double.NaN;
            var fillVolumePerArea = double.NaN;
            // Per-area figures need a non-zero area. Otherwise they stay NaN, and the bracketed
            // per-area text is left out.
            if (totalAreaChosenUnits != 0)
            {
                cutVolumePerArea = totalCutVolumeChosenUnits / totalAreaChosenUnits;
                fillVolumePerArea = totalFillVolumeChosenUnits / totalAreaChosenUnits;
            }

            addStat(NGettext.Wpf.Translation._("Total area"), $"{totalAreaChosenUnits:N3}{areaUnits}");
            addStat(NGettext.Wpf.Translation._("Total cut area"), $"{totalCutAreaChosenUnits:N3}{areaUnits}");
            addStat(NGettext.Wpf.Translation._("Total fill area"), $"{totalFillAreaChosenUnits:N3}{areaUnits}");


            if (maxCut != null)
            {
                addStat(NGettext.Wpf.Translation._("Max cut"), $"{maxCut.Value.Meters2ChosenLengthUnits():N3}{depthUnits}");
            }

            if (maxFill != null)
            {
                addStat(NGettext.Wpf.Translation._("Max fill"), $"{maxFill.Value.Meters2ChosenLengthUnits():N3}{depthUnits}");
            }

            var totalCutDepthPerAreaStr = "";
            if (!double.IsNaN(cutVolumePerArea))
            {
                totalCutDepthPerAreaStr = $"{delimiter} ({cutVolumePerArea:N1}{volumeUnits}/{Units.CurrentAreaUnitAbbreviation()})";
            }
            addStat(NGettext.Wpf.Translation._("Total cut volume"), $"{totalCutVolumeChosenUnits:N0}{cutVolumeUnits}{totalCutDepthPerAreaStr}");

            var totalFillDepthPerAreaStr = "";
            if (!double.IsNaN(fillVolumePerArea))
            {
                totalFillDepthPerAreaStr = $"{delimiter} ({fillVolumePerArea:N1}{volumeUnits}/{Units.CurrentAreaUnitAbbreviation()})";
            }
            addStat(NGettext.Wpf.Translation._("Total fill volume"), $"{totalFillVolumeChosenUnits:N0}{fillVolumeUnits}{totalFillDepthPerAreaStr}");


            

            // Cut/fill ratio
            var compaction = compactionRatio ?? 1;
            var cutFillRatio = _("undefined");
            // The ratio uses magnitudes. One-sided earthworks print "fill only" or "cut only", and
            // none at all prints "undefined".
            if (totalFillVolume > 0 && totalCutVolume > 0)
            {
                var cutFillRatioAbsVal = Math.Abs(totalCutVolume / totalFillVolume);
                cutFillRatio = cutFillRatioAbsVal.ToString("N2");
            }
            else if (totalFillVolume > 0)
            {
                cutFillRatio = _("fill only");
            }
            else if (totalCutVolume > 0)
            {
                cutFillRatio = _("cut only");
            }

            var targetLabel = " (" + _("target") + ")";
            var actualLabel = " (" + _("actual") + ")";
            if (compactionRatio != null)
            {
                addStat(NGettext.Wpf.Translation._("Compaction ratio"), $"{delimiter}{compaction:N2}{targetLabel}");
            }
            addStat(NGettext.Wpf.Translation._("Cut/fill ratio"), cutFillRatio + " (" + _("Uncompacted cuts") + " / " + _("compacted fill") + ")");



            if (compactionRatio != null)
            {
                // Fill volume still unmet after the cut is compacted: positive means import,
                // negative means export. Example: fill 1000, cut 900 and compaction 1.2 give 1000
                // - 900/1.2 = 250. That is shown as an import of 300 uncompacted (250 compacted).
                var balancedVolumeUncompacted = totalFillVolumeChosenUnits - totalCutVolumeChosenUnits / compaction;
                var importExportAccurate = importExportChosenUnits ?? 0;
                var importExport1 = _("Import");
                var importExport2 = importExportAccurate >= 0 ? importExport1 : _("Export");
                var importExport3 = balancedVolumeUncompacted >= 0 ? importExport1 : _("Export");
                // A target figure is printed only when the caller passed one, and its import or
                // export label comes from its own sign.
                if (importExportChosenUnits != null)
                {
                    addStat(importExport2 + targetLabel, $"{Math.Abs(importExportAccurate * compaction):N0}{cutVolumeUnits}"
                                                                                    + $" ({Math.Abs(importExportAccurate):N0}{fillVolumeUnits})");
                }
                addStat(importExport3 + actualLabel, $"{Math.Abs(balancedVolumeUncompacted * compaction):N0}{cutVolumeUnits}"
                                                                                + $" ({Math.Abs(balancedVolumeUncompacted):N0}{fillVolumeUnits})");
            }

            // Plain difference of the two volumes in chosen units, with no compaction applied;
            // positive means more cut than fill.
            addStat(NGettext.Wpf.Translation._("Uncompacted cuts") + " - " + NGettext.Wpf.Translation._("compacted fill"), $"{totalCutVolumeChosenUnits - totalFillVolumeChosenUnits:N0}{volumeUnits}");



            if (averageHaulMeters != null)
            {
                var haulMeters = averageHaulMeters ?? double.NaN;
                var haulLength = haulMeters.Meters2ChosenLengthUnits();
                addStat(NGettext.Wpf.Translation._("Average haul distance"), $"{haulLength:N0}{depthUnits} (" + NGettext.Wpf.Translation._("assuming no stockpile") + ")");
            }

            return sb.ToString();
        }

        public static string GetZeroCenteredLayerDistributionTable(SerializableGridLayer gridLayer, string delimiter = null, bool showUnits = true)
        {
            // Counts data cells in nine equal bins centred on zero, plus one open bin on each
            // side, and reports each bin as an area.
            const int INTERVAL_COUNT = 9;
            delimiter = delimiter ?? "\t\t";
            var grid = gridLayer.Grid;
            var nullValue = gridLayer.NullValue;
            var stats = new DataStatistics(grid, nullValue);
            // A grid whose minimum is not below its maximum has no spread to bin, so a fixed
            // message is returned instead of a table.
            if (stats.Minimum >= stats.Maximum)
            {
                return "No range of values present.";
            }
            var stepSize = StatsHelpers.CalculateStepSize((stats.StandardDeviation * 6).Meters2ChosenLengthUnits(), INTERVAL_COUNT).ChosenLengthUnits2Meters(); //This gives us 9 steps in total with the two 3-sigma steps on either side
            // The bins span half the total width on each side of zero. Example: a 0.5 m step gives
            // outer bounds of -2.25 and +2.25, with bins from -2.25..-1.75 up to 1.75..2.25.
            var halfTotalStepSize = 0.5 * stepSize * INTERVAL_COUNT;
            var minusHalfTotalStepSize = -halfTotalStepSize;
            var distributionLabels = new Dictionary<string, int>();

            var lengthUnits = showUnits ? Units.CurrentLengthUnitAbbreviation() : string.Empty;
            var areaUnits = showUnits ? Units.CurrentAreaUnitAbbreviation() : string.Empty;
            var count = GridHelpers.CountCellsInRange(grid, double.NegativeInfinity, minusHalfTotalStepSize, nullValue);
            // Labels round the bounds to ten decimals, so a bound such as 0.30000000000000004
            // prints as 0.3.
            addDistributionEntry(distributionLabels, $"< {Math.Round(minusHalfTotalStepSize.Meters2ChosenLengthUnits(), 10)}{lengthUnits}", count);

            for (int step = 1; step <= INTERVAL_COUNT; step++)
            {
                var lowerBound = minusHalfTotalStepSize + stepSize * (step - 1);
                var upperBound = minusHalfTotalStepSize + stepSize * step;
                count = GridHelpers.CountCellsInRange(grid, lowerBound, upperBound, nullValue);
                addDistributionEntry(distributionLabels, _("{0} to {1}{2}", Math.Round(lowerBound.Meters2ChosenLengthUnits(), 10),
                    Math.Round(upperBound.Meters2ChosenLengthUnits(), 10), lengthUnits), count);
            }

            count = GridHelpers.CountCellsInRange(grid, halfTotalStepSize, double.PositiveInfinity, nullValue);
            addDistributionEntry(distributionLabels, $"> {halfTotalStepSize.Meters2ChosenLengthUnits()}{lengthUnits}", count);

            var distribution = new StringBuilder();
            distribution.AppendLine(NGettext.Wpf.Translation._("Cut/Fill Distribution"));
            distribution.AppendLine("=====================");
            foreach (KeyValuePair<string, int> kvp in distributionLabels)
            {
                // Cell counts become areas by multiplying by the squared pixel size, then are
                // converted to the chosen area unit and rounded to two places.
                var areaM2 = kvp.Value * gridLayer.PixelSize * gridLayer.PixelSize;
                var value = Math.Round(areaM2.SquareMeters2ChosenAreaUnits(), 2, MidpointRounding.AwayFromZero);
                distribution.Append(kvp.Key)
                    .Append(delimiter)
                    .Append(value)
                    .Append(areaUnits)
                    .AppendLine();
            }

            return distribution.ToString();
        }

        private static void addDistributionEntry(Dictionary<string, int> dictDistribution, string desc, int count)
        {
            // Labels that coincide, for example after rounding, are merged by adding their counts
            // instead of throwing on a duplicate key.
            if (dictDistribution.ContainsKey(desc))
            {
                dictDistribution[desc] += count;
            }
            else
            {
                dictDistribution.Add(desc, count);
            }
        }

        public static string CalculateNewSurfaceDifferencesStats(SerializableGridLayer originalSurface, SerializableGridLayer newSurface, string delimiter = null, bool showUnits = true)
        {
            // Compares a new surface with the original: both means, the share of area where the
            // new surface is higher, and the share of the volume difference that lies above the
            // original.
            var differencedRasterStatistics = new StringBuilder();
            delimiter = delimiter ?? string.Empty;
            var originalRasterStore = originalSurface.ToRasterStore();
            var originalGrid = originalSurface.Grid;
            var newGrid = newSurface.Grid;
            // When the envelopes differ, the original grid is cut to the new surface's envelope so
            // the two grids are compared cell by cell over the same extent.
            if (!originalSurface.Envelope.Equals(newSurface.Envelope))
            {
                //We usually only do this for a design since it must be smaller than or equal the original surface
                originalGrid = originalRasterStore.GetGridSubset(newSurface.Envelope);
            }
            // The new surface's null value is applied to both grids.
            var noDataValue = newSurface.NullValue;
            var stats1 = new DataStatistics(originalGrid, noDataValue);
            var stats2 = new DataStatistics(newGrid, noDataValue);
            var lengthUnits = showUnits ? " " + Units.CurrentLengthUnitAbbreviation() : string.Empty;

            var mean1 = Math.Round(stats1.Mean.Meters2ChosenLengthUnits(), 2);
            var mean2 = Math.Round(stats2.Mean.Meters2ChosenLengthUnits(), 2);
            var percentOverlap = Math.Round(100 * GridHelpers.ProportionOfGridGreaterThanByArea(newGrid, originalGrid, noDataValue), 2);

            differencedRasterStatistics.AppendLine(NGettext.Wpf.Translation._("Surface compare"));
            differencedRasterStatistics.AppendLine("===============");
            differencedRasterStatistics.AppendLine(NGettext.Wpf.Translation._("Elevation surface mean = ") + $"{delimiter}{mean1}{lengthUnits}");
            differencedRasterStatistics.AppendLine(NGettext.Wpf.Translation._("New surface mean = ") + $"{delimiter}{mean2}{lengthUnits}");
            differencedRasterStatistics.AppendLine(NGettext.Wpf.Translation._("New surface % area higher than original = ") + $"{delimiter}{percentOverlap}");
            var higherVol = GridHelpers.UnitVolumeOfGridGreaterThan(newGrid, originalGrid, noDataValue);
            var lowerVol = GridHelpers.UnitVolumeOfGridLessThan(newGrid, originalGrid, noDataValue);
            var totalVol = higherVol + lowerVol;
            // With no volume difference at all, the percentage is reported as undefined instead of
            // dividing by zero.
            var percentVol = _("undefined");
            if (totalVol != 0)
            {
                percentVol = Math.Round(100 * higherVol / totalVol, 2).ToString(); //Provide maximum of 2 decimal places
            }
            differencedRasterStatistics.AppendLine(NGettext.Wpf.Translation._("New surface % vol. diff. higher than original = ") + delimiter + percentVol);

            return differencedRasterStatistics.ToString();
        }

        public static string FormatSlopeStats(double primarySlopeAngle, double primarySlope, double secondarySlopeAngle, double secondarySlope, double maximumSlopeAngle, double maximumSlope, string delimiter = null, bool showUnits = true)
        {
            // NaN marks a value as absent. Each block is printed only for angles that are present,
            // and an empty string is returned when none are. Primary and secondary slopes are
            // printed with their sign flipped.
            var slopeStats = new StringBuilder();
            delimiter = delimiter ?? string.Empty;
            var degLabel = showUnits ? NGettext.Wpf.Translation._("deg.") : string.Empty;
            slopeStats.AppendLine("Plane setup");
            slopeStats.AppendLine("===========");
            var hasTrueData = false;
            if (!double.IsNaN(primarySlopeAngle))
            {
                slopeStats.AppendLine($"Direction of primary slope (along row) = {delimiter}{primarySlopeAngle:F2}{degLabel}{delimiter} ({UnitConversions.GetCardinalMark(primarySlopeAngle)})");
                if (!double.IsNaN(primarySlope))
                {
                    slopeStats.AppendLine($"Primary slope = {-1 * primarySlope:F3}%");
                }
                hasTrueData = true;
            }

            if (!double.IsNaN(secondarySlopeAngle))
            {
                slopeStats.AppendLine($"Direction of secondary slope (cross row) = {delimiter}{secondarySlopeAngle:F2}{degLabel}{delimiter} ({UnitConversions.GetCardinalMark(secondarySlopeAngle)})");
                if (!double.IsNaN(secondarySlope))
                {
                    slopeStats.AppendLine($"Secondary slope = {delimiter}{-1 * secondarySlope:F3}%");
                }
                hasTrueData = true;
            }

            if (!double.IsNaN(maximumSlopeAngle))
            {
                if (hasTrueData)
                {
                    // A blank line separates the maximum slope from the primary and secondary
                    // block only when that block was printed.
                    slopeStats.AppendLine();
                }

                if (!double.IsNaN(maximumSlope)) //No slope
                {
                    slopeStats.AppendLine(NGettext.Wpf.Translation._("Maximum slope = ") + $"{delimiter}{maximumSlope:F3}%");
                }
                slopeStats.AppendLine(NGettext.Wpf.Translation._("Direction of maximum slope") + $" = {delimiter}{maximumSlopeAngle:F2}{degLabel}{delimiter} ({UnitConversions.GetCardinalMark(maximumSlopeAngle)})");

                if (!double.IsNaN(primarySlopeAngle))
                {
                    // Shows the maximum-slope direction relative to the primary one with an
                    // explicit sign, such as + 12.5.
                    var angleDiff = AngleCalcs.DifferenceBetweenAngles(primarySlopeAngle, maximumSlopeAngle);
                    slopeStats.AppendLine(NGettext.Wpf.Translation._("(Primary slope direction") + $" {(Math.Sign(angleDiff) < 0 ? "-" : "+")} {Math.Abs(angleDiff):F1}{degLabel})");
                }
                hasTrueData = true;
            }

            if (!hasTrueData)
            {
                return string.Empty;
            }
            return slopeStats.ToString();
        }

        public static ElevationLayerVariables FindTopSurface(System.Windows.Point point, IEnumerable<ElevationLayerVariables> layers, bool activeOnly)
        {
            // Returns the first layer in enumeration order with data at the point, optionally
            // skipping inactive layers; null when none has data.
            if (layers == null)
            {
                return null;
            }
            foreach (var layer in layers)
            {
                if (activeOnly && !layer.IsActive)
                {
                    continue;
                }

                var elevation = layer.GetElevation(point);
                if (elevation != null)
                {
                    return layer;
                }
            }
            return null;
        }

        public ElevationLayerVariables ClipToBoundary(LayerVariables boundary, RegionPolygon part, bool clipToSelection = false)
        {
            // Keeps the cells whose centres fall inside a boundary layer, or inside one polygon
            // part of a region layer, and optionally inside the selection, then trims empty
            // margins. Boundary types other than these two match nothing, so the result is null.
            var sourceGrid = GridLayer.Grid;
            var columnCount = sourceGrid.GetLength(0);
            var rowCount = sourceGrid.GetLength(1);
            var extent = GridLayer.Envelope;
            var cellSize = GridLayer.PixelSize;
            var cellSizeHalf = cellSize / 2d;
            var nullValue = GridLayer.NullValue;
            var outputGrid = new double[columnCount, rowCount];
            int minNotNullCol = int.MaxValue;
            int maxNotNullCol = int.MinValue;
            int minNotNullRow = int.MaxValue;
            int maxNotNullRow = int.MinValue;
            bool isEmpty = true;
            object lockObject = new object();

            Parallel.For(0, rowCount, row =>
            {
                for (int col = 0; col < columnCount; col++)
                {
                    double value = sourceGrid[col, row];
                    if (value != nullValue)
                    {
                        var point = new System.Windows.Point(extent.X + col * cellSize + cellSizeHalf,
                            extent.Y + extent.Height - row * cellSize - cellSizeHalf);
                        bool isMatch = false;
                        if (boundary is BoundaryLayerVariables)
                        {
                            isMatch = ((BoundaryLayerVariables)boundary).IsPointInside(point);
                        }
                        else if (boundary is RegionLayerVariables)
                        {
                            isMatch = ((RegionLayerVariables)boundary).IsPointInside(point, part);
                        }

                        // The selection test is applied on top of the boundary test, not instead
                        // of it.
                        if (clipToSelection)
                        {
                            isMatch = isMatch && IsPointSelected(point);
                        }

                        if (isMatch)
                        {
                            lock (lockObject)
                            {
                                if (col < minNotNullCol)
                                {
                                    minNotNullCol = col;
                                }
                                if (row < minNotNullRow)
                                {
                                    minNotNullRow = row;
                                }
                                if (col > maxNotNullCol)
                                {
                                    maxNotNullCol = col;
                                }
                                if (row > maxNotNullRow)
                                {
                                    maxNotNullRow = row;
                                }
                                isEmpty = false;
                            }
                        }
                        else
                        {
                            // Cells outside the boundary become null; null cells stay null without
                            // being tested.
                            value = nullValue;
                        }
                    }
                    outputGrid[col, row] = value;
                }
            });

            if (isEmpty)
            {
                return null;
            }

            var rasterStore = new RasterStore()
            {
                Envelope = extent,
                NullValue = nullValue,
                UTMNS = GridLayer.UtmNS,
                UTMZone = GridLayer.UtmZone
            };
            rasterStore.SetGrid(outputGrid);
            var newDesignGrid = rasterStore.ToSerializableGridLayer();

            // Trims only when the bounding box of the kept cells is smaller than the grid. The row
            // bounds count from the top, as ClipMargins expects.
            if (minNotNullCol > 0 || minNotNullRow > 0 || maxNotNullCol < columnCount - 1 || maxNotNullRow < rowCount - 1)
            {
                newDesignGrid = ClipMargins(newDesignGrid, minNotNullCol, maxNotNullCol, minNotNullRow, maxNotNullRow);
            }

            // The clip is an unselected layer at opacity 100 with METERS units. Its SurfaceType
            // stays at the default, original.
            return new ElevationLayerVariables(false, 100, newDesignGrid)
            {
                DataUnits = "METERS"
            };
        }

        public static List<PartStatistics> CalculateDesignSurfaceStatistics(IEnumerable<GeometryLayerVariables> layers, IEnumerable<ElevationLayerVariables> surfaces, bool calculateParts)
        {
            // Produces one report per active boundary layer, or one per polygon of each active
            // region layer when calculateParts is set. Null or inactive layers, and boundaries
            // without a matching design, are skipped.
            List<PartStatistics> partsTextReports = new List<PartStatistics>();
            foreach (var layer in layers)
            {
                if (layer == null || !layer.IsActive)
                {
                    continue;
                }

                if (calculateParts && layer is RegionLayerVariables)
                {
                    var regionLayer = layer as RegionLayerVariables;
                    var partIndex = 1;
                    foreach (var part in regionLayer.Polygons)
                    {
                        var text = CalculateDesignSurfaceStatistics(layer, part, surfaces);
                        if (text != null)
                        {
                            var title = layer.DisplayName;
                            if (string.IsNullOrEmpty(title))
                            {
                                title = "???";
                            }
                            // The part number advances only when a report is produced, so
                            // numbering counts reported parts, not polygons. If the second polygon
                            // has no design, the third polygon is titled (2).
                            title = title + " (" + partIndex++ + ")";
                            partsTextReports.Add(new PartStatistics
                            {
                                Statistics = text,
                                Title = title,
                                BoundaryLayer = layer,
                                BoundaryPart = part
                            });
                        }
                    }
                }

                else
                {
                    var text = CalculateDesignSurfaceStatistics(layer, null, surfaces);
                    if (text != null)
                    {
                        var title = layer.DisplayName;
                        if (string.IsNullOrEmpty(title))
                        {
                            title = "???";
                        }

                        partsTextReports.Add(new PartStatistics
                        {
                            Statistics = text,
                            Title = title,
                            BoundaryLayer = layer
                        });
                    }
                }
            }
            return partsTextReports;
        }

        public static ElevationLayerVariables FindDesignSurfaceByBoundary(GeometryLayerVariables layer, RegionPolygon part, IEnumerable<ElevationLayerVariables> surfaces)
        {
            //Identify surfaces that should be used
            double pixelSize = 2;
            // Picks the active design surface that best covers the boundary. It samples a lattice
            // of points inside the polygon part, or inside the layer's bounding rectangle when no
            // part is given.
            int designCount = 0;
            ElevationLayerVariables designSurface = null;
            foreach (var s in surfaces)
            {
                if (s.IsActive && s.SurfaceType == SurfaceType.DesignSurface)
                {
                    designCount++;
                    // The last active design found sets the sampling spacing. The default of 2
                    // remains only when there is no design, and then no points are sampled.
                    pixelSize = s.GridLayer.PixelSize;
                }
            }

            List<System.Windows.Point> testPoints = new List<System.Windows.Point>();
            if (designCount > 0)
            {
                if (part != null)
                {
                    var boundaryVertices = new List<System.Windows.Point>(part.Count);
                    for (int i = 0; i < part.Count; i++)
                    {
                        // Part entries are indices into the layer's vertex list.
                        boundaryVertices.Add(layer.Vertices[part[i]]);
                    }
                    testPoints = Shapes2DHelper.PolygonMath.GetPointsWithinPolygonByScanLineOblique(boundaryVertices, pixelSize);
                }
                else
                {
                    layer.GetExtent(out double minX, out double minY, out double maxX, out double maxY);
                    var boundaryVertices = new List<System.Windows.Point>(4);
                    boundaryVertices.Add(new System.Windows.Point(minX, minY));
                    boundaryVertices.Add(new System.Windows.Point(maxX, minY));
                    boundaryVertices.Add(new System.Windows.Point(maxX, maxY));
                    boundaryVertices.Add(new System.Windows.Point(minX, maxY));
                    testPoints = Shapes2DHelper.PolygonMath.GetPointsWithinPolygonByScanLineOblique(boundaryVertices, pixelSize);
                }
            }

            if (designCount > 0)
            {
                int maxPointOverlap = 0;
                foreach (var s in surfaces)
                {
                    if (s.IsActive && s.SurfaceType == SurfaceType.DesignSurface)
                    {
                        int pointOverlap = 0;
                        foreach (var pt in testPoints)
                        {
                            var ele = s.GetElevation(pt);
                            if (ele != null)
                            {
                                // With a single design, the first covered test point is enough to
                                // return it. With several, each design is scored by its covered
                                // points and the highest score wins, with the earlier design
                                // keeping a tie. A design that covers no test point is never
                                // chosen.
                                if (designCount == 1)
                                {
                                    return s;
                                }
                                pointOverlap++;
                            }
                        }

                        if (pointOverlap > maxPointOverlap)
                        {
                            maxPointOverlap = pointOverlap;
                            designSurface = s;
                        }
                    }
                }
            }

            return designSurface;
        }

        public static string CalculateDesignSurfaceStatistics(GeometryLayerVariables layer, RegionPolygon part, IEnumerable<ElevationLayerVariables> surfaces,
            double? primaryAngle = null, double? primarySlope = null, double? secondaryAngle = null, double? secondarySlope = null,
            double? maxSlopeAngle = null, double? maxSlope = null)
        {
            // Chooses the design under the boundary, clips it to the boundary, differences it
            // against all active original surfaces, then formats cut/fill, surface comparison and
            // slope text. Any stage that yields nothing makes the whole result null.
            var designSurface = FindDesignSurfaceByBoundary(layer, part, surfaces);

            if (designSurface == null)
            {
                return null;
            }
            var clippedDesignSurface = designSurface.ClipToBoundary(layer, part);
            if (clippedDesignSurface == null)
            {
                return null;
            }

            List<ElevationLayerVariables> originalLayers = new List<ElevationLayerVariables>();
            foreach (var s in surfaces)
            {
                if (s.IsActive && s.SurfaceType == SurfaceType.OriginalSurface)
                {
                    originalLayers.Add(s);
                }
            }
            if (originalLayers.Count == 0)
            {
                return null;
            }

            var differenceLayer = ElevationLayerVariables.CreateDifferenceLayer(new List<ElevationLayerVariables>() { clippedDesignSurface }, originalLayers, 
                out var combinedSourcesGridLayer);

            if (differenceLayer == null)
            {
                return null;
            }

            var surfaceStats = CalculateCutFillStats(differenceLayer.GridLayer, null, null);

            var statsText = CalculateNewSurfaceDifferencesStats(combinedSourcesGridLayer, clippedDesignSurface.GridLayer);

            var slopeText = string.Empty;
            // Missing primary and secondary values become NaN, which FormatSlopeStats treats as
            // absent.
            if (primaryAngle == null)
            {
                primaryAngle = double.NaN;
            }
            if (primarySlope == null)
            {
                primarySlope = double.NaN;
            }
            if (secondaryAngle == null)
            {
                secondaryAngle = double.NaN;
            }
            if (secondarySlope == null)
            {
                secondarySlope = double.NaN;
            }

            // A caller-supplied maximum slope is used only when both its angle and its value are
            // given; otherwise a plane is fitted to the clipped design.
            if (maxSlopeAngle != null && maxSlope != null)
            {
                slopeText = FormatSlopeStats((double)primaryAngle, (double)primarySlope, (double)secondaryAngle, (double)secondarySlope, (double)maxSlopeAngle, (double)maxSlope);
            }
            else
            {
                var planeCoeffs = clippedDesignSurface.FitPlane();
                if (planeCoeffs != null)
                {
                    maxSlopeAngle = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(planeCoeffs);
                    if (maxSlopeAngle < 0)
                    {
                        maxSlopeAngle += 360;
                    }
                    else if (maxSlopeAngle > 360)
                    {
                        maxSlopeAngle -= 360;
                    }

                    // The fitted slope is negated here before printing, whereas GetStatisticsText
                    // prints it unnegated.
                    maxSlope = -PlaneCalcs.CalculatePercentSlopeAlongBearing(planeCoeffs, (double)maxSlopeAngle);
                    slopeText = FormatSlopeStats((double)primaryAngle, (double)primarySlope, (double)secondaryAngle, (double)secondarySlope, (double)maxSlopeAngle, (double)maxSlope);
                }
            }

            // Append all the summary results into text format
            var stats = new StringBuilder();
            stats.AppendLine(surfaceStats);
            stats.AppendLine(statsText);
            stats.Append(slopeText);
            return stats.ToString();
        }

        public double[] FitPlane()
        {
            // Fits a plane to the data cells and returns three values: the rate per metre in x,
            // the rate per metre in y, and the intercept. Returns null when the grid has no data.
            var grid = GridLayer.Grid;
            var nullValue = GridLayer.NullValue;
            double[] plane = null;
            var stats = new DataStatistics(GridLayer.Grid, GridLayer.NullValue);
            if (stats.Count > 0)
            {
                try
                {
                    double[] coeffs;
                    FitPlaneToGrid.GetPlaneOfBestFit(grid, out coeffs, nullValue);
                    // The fitted rates are per cell, so dividing by the cell size gives rates per
                    // metre, and the x rate is also negated. Example: 0.2 per cell at 2 m cells
                    // becomes 0.1 per metre.
                    var cellSize = GridLayer.PixelSize;
                    //Convert plane coefficients to correct XYZ input order
                    plane = new[] { -1 * coeffs[0] / cellSize, coeffs[1] / cellSize, coeffs[2] };
                }
                catch (CommonLib.MatrixMath.SingularMatrixException)
                {
                    // When the fit's matrix is singular, a level plane at the mean height is
                    // returned instead.
                    plane = new[] { 0.0, 0.0, stats.Mean };
                }
            }
            return plane;
        }

        /// <summary>
        /// The grid is changed in place. Null cells are skipped, so they stay null.
        /// </summary>
        public void OffsetSurface(double verticalOffset, bool ignoreSelection = true)
        {
            var grid = GridLayer.Grid;
            var columnCount = grid.GetLength(0);
            var rowCount = grid.GetLength(1);
            Parallel.For(0, rowCount, row =>
            {
                for (int col = 0; col < columnCount; col++)
                {
                    // Selection is checked per cell by grid index. With ignoreSelection true,
                    // every data cell moves.
                    if (ignoreSelection || IsPointSelected(col, row))
                    {
                        grid[col, row] += grid[col, row] == GridLayer.NullValue ? 0 : verticalOffset;
                    }
                }
            });
            // Reassigning the grid lets the layer refresh values derived from it.
            GridLayer.Grid = grid;
        }

        public void TipAndOffsetSurface(System.Windows.Point axisPoint, System.Windows.Point tipPoint, double offsetAtTipPoint, double fixedVerticalOffset, bool ignoreSelection = true)
        {
            /* [Intent]
             * To produce a grade offset for each grid cell:
             *  zOffset = zFixedOffset + zOffsetAtTipPoint/dTipPoint * dCell
             * 
             * The first and simplest case is:
             *  axisPoint is in the center of the first cell in the grid, and
             *  the grid is not rotated (i.e rowin[] parallels easting)
             *     For each row, where y is the y at the middle of the grid
             *         If Y = 0: No grade runoff in this row
             *         Else
             *              For each col
             *                  If Y column is in line with axisPoint:
             *                      zOffset = zFixedOffset  //No cross grade
             *                  Else:
             *                      zOffset = zFixedOffset + zOffsetAtTipPoint * (X/tipPoint.X)
             *                          where X = X - axisPoint.X //X offset from center
             * 
             * The next case is where the axisPoint is at the corner of cell[0,0]
             * 
             * The next case is where the axisPoint is not along rowin[]
             * 
             * The next is where the axisPoint is anywhere (center point)
             * 
             * The final case is where the tip goes positive (in towards the axis center) as Cartesion X goes positive
             *      Tip in native opposite of how grids are natively computed
             */

            if (offsetAtTipPoint == 0)
            {
                // With no tip offset, the surface is only raised or lowered uniformly.
                OffsetSurface(fixedVerticalOffset, ignoreSelection);
                return;
            }

            //Get Grid     
            var grid = GridLayer.Grid;
            var columnCount = grid.GetLength(0);
            var rowCount = grid.GetLength(1);
            var extent = GridLayer.Envelope;
            double cellSize = GridLayer.PixelSize;
            double cellSizeHalf = cellSize / 2;
            double nullValue = GridLayer.NullValue; //Null cells are skipped, so they stay null

            double dx = tipPoint.X - axisPoint.X;
            double dy = tipPoint.Y - axisPoint.Y;

            GridLayer.Grid = grid;

            // Tip directly east or west of the axis: the offset grows linearly with x from the
            // axis. Example: axis x 0, tip x 10, offset 1. A cell centred at x 5 gains 0.5 plus
            // the fixed offset, and one at x -5 loses 0.5.
            if (dy == 0) //No row offset first case
            {
                Parallel.For(0, rowCount, row =>
                {
                    for (int col = 0; col < columnCount; col++)
                    {
                        double gradeOffset = ((extent.X + col * cellSize + cellSizeHalf) - axisPoint.X) / dx * offsetAtTipPoint;

                        if (ignoreSelection || IsPointSelected(col, row))
                        {
                            grid[col, row] += grid[col, row] == nullValue ? 0 : gradeOffset + fixedVerticalOffset;
                        }
                    }
                });
            }
            else if (dx == 0) //No returning grade from the tip point
            {
                // Tip directly north or south of the axis: the same linear rule along y, using
                // cell centres measured down from the top edge.
                Parallel.For(0, rowCount, row =>
                {
                    for (int col = 0; col < columnCount; col++)
                    {
                        double gradeOffset = (extent.Y + extent.Height - row * cellSize - cellSizeHalf - axisPoint.Y) / dy * offsetAtTipPoint;

                        if (ignoreSelection || IsPointSelected(col, row))
                        {
                            grid[col, row] += grid[col, row] == nullValue ? 0 : gradeOffset + fixedVerticalOffset;
                        }
                    }
                });
            }
            else
            {
                /* [Method]
                 *  TangentPoint = pivotPoint * unit vector representing tangentPoint - pivotPoint
                 *  Y=slope * Xendpoint + A --> A = Yterminal - slope * Xterminal
                 *  
                 *  Point1_Side = cos( atan2( (TerminalY - TangentY), (TerminalX - TangentX) ) - 90deg) * PointsDistFromTangent + TangentPoint
                 *  Point2_Dist = Tangent_Line.DistanceTo(Point2)/TanDist * TanAngle
                 *  
                 *  See this guy at WP for inspiration: https://en.wikipedia.org/wiki/Distance_from_a_point_to_a_line#Line_defined_by_two_points
                 *  Maybe it should use Slope and Y intercept using: shttp://stackoverflow.com/questions/13311012/find-a-line-perpendicular-to-another-at-a-particular-point
                 */
                //Define vector from tangent to pivot angle
                double angle2Tangent = Math.Atan2(dy, dx) - Math.PI * 0.5d;
                // Rotating the axis-to-tip bearing by -90 degrees gives the pivot line's
                // direction. Wrapping into 0..2π leaves its tangent unchanged.
                if (angle2Tangent < 0)
                {
                    angle2Tangent += Math.PI * 2;
                }
                //Define slope of line
                double slope = Math.Tan(angle2Tangent);
                // The pivot line through the axis point is written as slope*x - y + c = 0, so A =
                // slope and B = -1.
                double normLineA = slope;
                double normLineB = -1;
                //Solve for y intercept
                double normLineCYIntercept = axisPoint.Y - slope * axisPoint.X; //Solves for C when x and y are zero
                double originalLineMagnitude = Math.Sqrt(normLineA * normLineA + normLineB * normLineB);

                // Signed distance of the tip from the pivot line. Each cell's offset is its own
                // signed distance divided by this value, times offsetAtTipPoint. The tip receives
                // exactly the tip offset, cells on the pivot line receive none, and cells beyond
                // the axis receive the opposite sign.
                var tipPointAdjuster = (normLineA * tipPoint.X + normLineB * tipPoint.Y + normLineCYIntercept) / originalLineMagnitude;


                // This case runs row by row on one thread, unlike the two simpler cases.
                for (int row = 0; row < rowCount; row++)
                {
                    for (int col = 0; col < columnCount; col++)
                    {
                        double queryX = extent.X + col * cellSize + cellSizeHalf;
                        double queryY = extent.Y + extent.Height - row * cellSize - cellSizeHalf;
                        double gradeOffset = ((normLineA * queryX + normLineB * queryY + normLineCYIntercept)
                                              / originalLineMagnitude
                                              / tipPointAdjuster)
                                             * offsetAtTipPoint;

                        if (ignoreSelection || IsPointSelected(col, row))
                        {
                            grid[col, row] += grid[col, row] == nullValue ? 0 : gradeOffset + fixedVerticalOffset;
                        }
                    }
                }
            }
            GridLayer.Grid = grid;
        }

        public void WarpSurface(System.Windows.Point[] warpControlPoints, double[] warpOffsets, RadialBasisFunctions rbf, double compactionRatio, bool ignoreSelection = true)
        {
            // Each control point needs exactly one offset.
            if (warpControlPoints.Length != warpOffsets.Length)
            {
                throw new Exception(NGettext.Wpf.Translation._("There was a length mismatch with the controls points for warping"));
            }

            ThinPlate tps = new ThinPlate();
            // A thin-plate spline is compiled through the control points and their offsets. It is
            // then evaluated at the centre of each selected data cell, and the interpolated offset
            // is added to that cell.
            tps.Compile(warpControlPoints, warpOffsets, rbf);

            var originalGrid = GridLayer.Grid;
            var columnCount = originalGrid.GetLength(0);
            var rowCount = originalGrid.GetLength(1);
            var extent = GridLayer.Envelope;
            var pixelSize = GridLayer.PixelSize;
            var cellSizeHalf = pixelSize / 2;
            var nullValue = GridLayer.NullValue;
            // Warped values go into a clone, so the original grid is still intact for the cut/fill
            // bias step, which receives both grids.
            var warpedGrid = originalGrid.Clone() as double[,];

            Parallel.For(0, rowCount, row =>
            {
                for (int col = 0; col < columnCount; col++)
                {
                    if (ignoreSelection || IsPointSelected(col, row))
                    {
                        if (originalGrid[col, row] != nullValue)
                        {
                            var x = extent.X + col * pixelSize + cellSizeHalf;
                            var y = extent.Y + extent.Height - row * pixelSize - cellSizeHalf;
                            warpedGrid[col, row] += tps.GetValue(new System.Windows.Point(x, y));
                        }
                    }
                }
            });

            double[,] newGrid;
            // CalculateCutBiasJJ derives the final grid from the original and warped grids with
            // the compaction ratio. Its output, not the warped clone, becomes the layer's grid.
            CutFillBias.CalculateCutBiasJJ(originalGrid, warpedGrid, nullValue, compactionRatio, 0, pixelSize, 0.001,
                out newGrid);
            GridLayer.Grid = newGrid;
        }

        public void CopyFromGrid(double[,] sourceGrid)
        {
            // Copies values from a grid of identical dimensions into the existing array. A null or
            // differently shaped source is ignored without error.
            if (sourceGrid == null)
            {
                return;
            }
            var grid = GridLayer.Grid;
            var columnCount1 = grid.GetUpperBound(0) + 1;
            var rowCount1 = grid.GetUpperBound(1) + 1;
            var columnCount2 = sourceGrid.GetUpperBound(0) + 1;
            var rowCount2 = sourceGrid.GetUpperBound(1) + 1;
            if (columnCount1 != columnCount2
                || rowCount1 != rowCount2)
            {
                return;
            }
            // Array.Copy treats both rectangular arrays as flat sequences, so equal dimensions
            // give a cell-for-cell copy.
            Array.Copy(sourceGrid, grid, rowCount1 * columnCount1);
            GridLayer.Grid = grid;
        }

        public static double CalculateOverlapArea(SerializableGridLayer gridLayer1, SerializableGridLayer gridLayer2)
        {
            // Area of layer1's data cells whose centres have data in layer2, in squared cell-size
            // units. Null inputs or disjoint envelopes give 0.
            if (gridLayer1 == null || gridLayer2 == null)
            {
                return 0;
            }

            var extent1 = gridLayer1.Envelope;
            var extent2 = gridLayer2.Envelope;
            // Envelopes that only touch pass this quick test and go on to the cell-by-cell count.
            if (extent1.X + extent1.Width < extent2.X
                || extent2.X + extent2.Width < extent1.X
                || extent1.Y + extent1.Height < extent2.Y
                || extent2.Y + extent2.Height < extent1.Y)
            {
                return 0;
            }
            var cellSize = gridLayer1.PixelSize;
            var cellSizeHalf = cellSize / 2;
            var cellArea = cellSize * cellSize;
            var columns = gridLayer1.Grid.GetLength(0);
            var rows = gridLayer1.Grid.GetLength(1);
            var nullValue = gridLayer1.NullValue;
            var area = 0.0;
            object lockObject = new object();
            Parallel.For(0, rows, row =>
            {
                for (int col = 0; col < columns; col++)
                {
                    if (gridLayer1.Grid[col, row] != nullValue)
                    {
                        var p = new System.Windows.Point(extent1.X + col * cellSize + cellSizeHalf,
                            extent1.Y + extent1.Height - row * cellSize - cellSizeHalf);

                        // The stored-value lookup is used, so layer2's selection plays no part.
                        var ele = GetElevation(gridLayer2, p);
                        if (ele != null)
                        {
                            lock (lockObject)
                            {
                                area += cellArea;
                            }
                        }
                    }
                }
            });
            return area;
        }

        #endregion //Misc Functions

        #region Export Functions

        public BitmapSource GetElevationBitmapLatLon(out double minLat, out double maxLat, out double minLon, out double maxLon)
        {
            // Reprojects the surface bitmap from UTM onto a lat/lon-aligned image and returns its
            // bounds. Each output pixel centre is converted back to UTM and filled by a
            // nearest-pixel lookup in the source bitmap; pixels that fall outside the source are
            // transparent.
            var imageSize = new size(GridLayer.PixelSize, GridLayer.PixelSize);
            var utmExtent = GridLayer.Envelope;
            var utmZone = GridLayer.UtmZone;
            var utmZoneStr = $"{GridLayer.UtmZone}{GridLayer.UtmNS}";
            BitmapSource srcBitmap = ElevationBitmap ?? createAndSetElevationBitmap();
            // Bytes per pixel of the source format, rounded up; srcSize is then the byte length of
            // one source row. Example: 32 bits give 4 bytes, so a 200-pixel-wide bitmap has
            // 800-byte rows.
            var srcStride = (srcBitmap.Format.BitsPerPixel + 7) / 8;
            var srcSize = srcStride * srcBitmap.PixelWidth;
            var srcData = new byte[srcSize * srcBitmap.PixelHeight];
            srcBitmap.CopyPixels(Int32Rect.Empty, srcData, srcSize, 0);

            double upperLeftLat = 0;
            double upperLeftLon = 0;
            double upperRightLat = 0;
            double upperRightLon = 0;
            double lowerRightLat = 0;
            double lowerRightLon = 0;
            double lowerLeftLat = 0;
            double lowerLeftLon = 0;
            double centerLat = 0;
            double centerLon = 0;
            double centerOneCellLat = 0;
            double centerOneCellLon = 0;

            var minX = utmExtent.X;
            var maxY = utmExtent.Y + utmExtent.Height;
            var centerX = utmExtent.X + utmExtent.Width / 2;
            var centerY = utmExtent.Y + utmExtent.Height / 2;
            // A point one cell north-east of the centre gives the size of one cell in degrees near
            // the middle of the grid.
            var centerXOneCell = centerX + imageSize.Width;
            var centerYOneCell = centerY + imageSize.Height;
            var maxX = utmExtent.X + utmExtent.Width;
            var minY = utmExtent.Y;

            //Compute the grid center and a point one cell away from it
            CoordsConvert.IUTM2LatLon(centerY, centerX, utmZoneStr, ref centerLat, ref centerLon);
            CoordsConvert.IUTM2LatLon(centerYOneCell, centerXOneCell, utmZoneStr, ref centerOneCellLat, ref centerOneCellLon);

            //Compute outer limits of grid in lat-lon
            CoordsConvert.IUTM2LatLon(maxY, minX, utmZoneStr, ref upperLeftLat, ref upperLeftLon);//Upper left corner of entire grid
            CoordsConvert.IUTM2LatLon(maxY, maxX, utmZoneStr, ref upperRightLat, ref upperRightLon);//Upper right corner of entire grid
            CoordsConvert.IUTM2LatLon(minY, maxX, utmZoneStr, ref lowerRightLat, ref lowerRightLon);//Lower right corner of entire grid
            CoordsConvert.IUTM2LatLon(minY, minX, utmZoneStr, ref lowerLeftLat, ref lowerLeftLon);//Lower left corner of entire grid

            //Determine size in lat-lon of single cells
            var imageSizeLat = Math.Abs(centerOneCellLat - centerLat);
            var imageSizeLon = Math.Abs(centerOneCellLon - centerLon);
            // The lat/lon box encloses all four projected corners, because a UTM rectangle is not
            // axis-aligned in lat/lon.
            minLat = Math.Min(lowerRightLat, lowerLeftLat);
            maxLat = Math.Max(upperLeftLat, upperRightLat);
            minLon = Math.Min(upperLeftLon, lowerLeftLon);
            maxLon = Math.Max(lowerRightLon, upperRightLon);

            // The row and column counts are rounded up, and the degree sizes are recomputed so the
            // cells exactly fill the box.
            var rows = (int)Math.Ceiling((maxLat - minLat) / imageSizeLat);
            var columns = (int)Math.Ceiling((maxLon - minLon) / imageSizeLon);
            imageSizeLat = (maxLat - minLat) / rows;
            imageSizeLon = (maxLon - minLon) / columns;
            //Create image
            var outBitmap = new WriteableBitmap(columns, rows, 96, 96, PixelFormats.Pbgra32, null);
            var outStride = (outBitmap.Format.BitsPerPixel + 7) / 8;
            var outSize = outStride * outBitmap.PixelWidth;
            var outData = new byte[outSize * outBitmap.PixelHeight];
            var rect = new Int32Rect(0, 0, outBitmap.PixelWidth, outBitmap.PixelHeight);

            var srcWidth = utmExtent.Width;
            var srcHeight = utmExtent.Height;
            int dataIndex = 0;
            for (int row = 0; row < rows; row++)
            {
                double cellCenterLat = maxLat - imageSizeLat * row - imageSizeLat / 2.0d;
                for (int col = 0; col < columns; col++)
                {
                    //Estimate utm value for cell center
                    var cellCenterLon = minLon + imageSizeLon * col + imageSizeLon / 2.0d;
                    var utmCoords = CoordsConvert.ConvertLlToUtm(new System.Windows.Point(cellCenterLon, cellCenterLat), utmZone);
                    //Get index into source bitmap for center of cell
                    int srcCol = (int)Math.Floor((srcBitmap.PixelWidth * (utmCoords.X - minX) /
                                            srcWidth));
                    // Source rows count down from the top edge, maxY.
                    int srcRow = (int)Math.Floor(
                        (srcBitmap.PixelHeight * (maxY - utmCoords.Y) /
                         srcHeight));

                    if (srcRow < 0 || srcCol < 0 ||
                        srcRow >= srcBitmap.PixelHeight ||
                        srcCol >= srcBitmap.PixelWidth)
                    {
                        outData[dataIndex++] = 255; //white
                        outData[dataIndex++] = 255;
                        outData[dataIndex++] = 255;
                        outData[dataIndex++] = 0; //transparent
                    }
                    else
                    {
                        var srcIndex = srcRow * srcSize + srcCol * srcStride;
                        outData[dataIndex++] = srcData[srcIndex++];
                        outData[dataIndex++] = srcData[srcIndex++];
                        outData[dataIndex++] = srcData[srcIndex++];
                        // Alpha is scaled by the layer opacity divided by 100 and capped at 255.
                        outData[dataIndex++] = (byte)Math.Min(255, Opacity / 100 * srcData[srcIndex]); //honor alpha
                    }
                }
            }

            outBitmap.WritePixels(rect, outData, outSize, 0);
            // Freezing makes the bitmap read-only, which lets it be used from other threads.
            outBitmap.Freeze();
            return outBitmap;
        }

        public Folder GetKmlOverlay(string bitmapPath, int drawOrder, bool fullPath)
        {
            // Saves the reprojected bitmap as a PNG at bitmapPath and returns a KML folder holding
            // one ground overlay, bounded by that image's lat/lon box.
            Folder overlays = new Folder();
            overlays.Name = string.IsNullOrEmpty(DisplayName) ? NGettext.Wpf.Translation._("Surface") : DisplayName;

            // Adjust and save to png
            double maxLat, maxLon, minLat, minLon;
            var bitmap = GetElevationBitmapLatLon(out minLat, out maxLat, out minLon, out maxLon);
            bitmap.SaveAsPNG(bitmapPath);

            //save ground overlay as kml
            var planLayerOverlay = new GroundOverlay { DrawOrder = drawOrder, Bounds = new LatLonBox { East = maxLon, West = minLon, North = maxLat, South = minLat }, Icon = new Icon() };
            // With fullPath the icon link is the absolute path; otherwise it is just the file
            // name, as a relative link resolved from the KML file's location.
            planLayerOverlay.Icon.Href = new Uri(fullPath ? bitmapPath : Path.GetFileName(bitmapPath), fullPath ? UriKind.Absolute : UriKind.Relative);
            overlays.AddFeature(planLayerOverlay);
            return overlays;
        }

        #endregion //Export

        #region Profile/Point Functions

        public int CountNullLocations(IEnumerable<System.Windows.Point> points)
        {
            // Counts the points without data, using the interpolating lookup, which ignores
            // selection.
            int noDataLocations = 0;
            foreach (var pt in points)
            {
                var ele = GetElevation(pt);
                if (ele == null)
                {
                    noDataLocations++;
                }
            }
            return noDataLocations;
        }

        /// <returns>0: no change, 1: new start, 2: new end, 3: both</returns>
        public int ClipLine(System.Windows.Point start, System.Windows.Point end, out System.Windows.Point newStart, out System.Windows.Point newEnd)
        {
            newStart = start;
            newEnd = end;

            // Each end with no data is walked along the line toward the other end until it reaches
            // data.
            var originalStart = GetElevation(start);
            var originalEnd = GetElevation(end);
            // If both ends are already on data, there is nothing to move.
            if (originalStart != null && originalEnd != null)
            {
                return 0;
            }

            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            var lineAngle = Math.Atan2(dy, dx);
            // Steps are one coordinate unit long along the line, so a moved end lands within one
            // unit of the data edge.
            double distBetweenSamples = 1;
            double XchgPerSample = distBetweenSamples * Math.Cos(lineAngle);
            double YchgPerSample = distBetweenSamples * Math.Sin(lineAngle);
            int sampleCount = (int)Math.Floor(Math.Sqrt(dx * dx + dy * dy) / distBetweenSamples);
            bool startChanged = false;
            bool endChanged = false;
            if (originalStart == null)  //Look forward
            {
                for (int step = 1; step <= sampleCount; step++)
                {
                    newStart.X = start.X + step * XchgPerSample;
                    newStart.Y = start.Y + step * YchgPerSample;
                    originalStart = GetElevation(newStart);
                    if (originalStart != null)
                    {
                        startChanged = true;
                        break;
                    }
                }
            }
            if (originalEnd == null)  //Look backward
            {
                for (int step = 1; step <= sampleCount; step++)
                {
                    newEnd.X = end.X - step * XchgPerSample;
                    newEnd.Y = end.Y - step * YchgPerSample;
                    originalEnd = GetElevation(newEnd);
                    if (originalEnd != null)
                    {
                        endChanged = true;
                        break;
                    }
                }
            }
            if (originalStart == null || originalEnd == null)
            {
                // If an end finds no data anywhere along the line, the result is -1, even if the
                // other end moved.
                return -1; //invalid
            }
            return (startChanged ? 1 : 0) | (endChanged ? 2 : 0);
        }

        #endregion Profile/Point Functions

        #region String Processing

        public static string FormatGridString(SerializableGridLayer gridLayer)
        {
            // Encodes the grid as Base64. It writes a 28-byte header (column count as Int32, then
            // minimum, range and null value as doubles), followed by one UInt32 per cell, row by
            // row from the top. Heights are scaled linearly onto 1..4294967294 with 0 reserved for
            // null, and ParseGridString reverses the encoding.
            var nullValue = gridLayer.NullValue;
            var grid = gridLayer.Grid;
            var columns = grid.GetUpperBound(0) + 1;
            var rows = grid.GetUpperBound(1) + 1;
            var minVal = gridLayer.Stats.Minimum;
            var distanceBetweenMaxMin = gridLayer.Stats.Maximum - minVal;
            var uint32Max = 4294967293d;  //One above max and one to avoid using zero as a valid value

            // The header is 4+8+8+8 = 28 bytes. BitConverter uses the machine's byte order, so
            // writer and reader must share it.
            var bytes = new byte[28 + columns * rows * 4];
            var index = 0;
            var temp = BitConverter.GetBytes(columns); //Should be 4 bytes long
            Array.Copy(temp, 0, bytes, index, temp.Length);
            index += temp.Length;
            temp = BitConverter.GetBytes(minVal); //Should be 8 bytes long
            Array.Copy(temp, 0, bytes, index, temp.Length);
            index += temp.Length;
            temp = BitConverter.GetBytes(distanceBetweenMaxMin); //Should be 8 bytes long
            Array.Copy(temp, 0, bytes, index, temp.Length);
            index += temp.Length;
            temp = BitConverter.GetBytes(nullValue); //Should be 8 bytes long
            Array.Copy(temp, 0, bytes, index, temp.Length);
            index += temp.Length;
            // Example: the minimum maps to 1 and the maximum to 4294967293+1 = 4294967294. A
            // height a quarter of the way up maps to round(1073741823.25)+1 = 1073741824.
            var normalizer = uint32Max / distanceBetweenMaxMin;

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    var val = grid[col, row];
                    uint number;
                    if (val == nullValue)
                    {
                        number = 0;
                    }
                    else
                    {
                        number = (uint)Math.Round((val - minVal) * normalizer) + 1;
                    }
                    temp = BitConverter.GetBytes(number);
                    Array.Copy(temp, 0, bytes, index, 4);
                    index += 4;
                }
            }
            return Convert.ToBase64String(bytes);
        }

        public static double[,] ParseGridString(string gridString)
        {
            // Returns null for an empty string, or for one too short to hold the header. The row
            // count is inferred from the remaining bytes and the stored column count.
            if (string.IsNullOrEmpty(gridString))
            {
                return null;
            }

            var bytes = Convert.FromBase64String(gridString);
            if (bytes.Length < 28)
            {
                return null;
            }

            int index = 0;
            var columns = BitConverter.ToInt32(bytes, index);
            index += 4;
            var minVal = BitConverter.ToDouble(bytes, index);
            index += 8;
            var distanceBetweenMaxMin = BitConverter.ToDouble(bytes, index);
            index += 8;
            var nullValue = BitConverter.ToDouble(bytes, index);
            index += 8;

            // Example: 120 bytes after the header with 10 columns gives 120/4/10 = 3 rows.
            // Trailing bytes that do not fill a whole row are ignored.
            var rows = (bytes.Length - index) / 4 / columns;
            var grid = new double[columns, rows];
            var uint32Max = 4294967293d;
            var normalizer = distanceBetweenMaxMin / uint32Max;

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    var uintValue = BitConverter.ToUInt32(bytes, index);
                    if (uintValue == 0)
                    {
                        grid[col, row] = nullValue;
                    }
                    else
                    {
                        // Inverse of the encoding: (n-1) * range/4294967293 + minimum, so 1
                        // decodes to the minimum.
                        grid[col, row] = (uintValue - 1) * normalizer + minVal;
                    }
                    index += 4;
                }
            }

            return grid;
        }

        #endregion String Processing

        #region IExportToCsv Members

        public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, DotSpatial.Projections.ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false)
        {
            // Picks the export format. The three point-list modes share one writer, and unknown
            // modes return null.
            switch (csvExportMode)
            {
                case CsvExportMode.Utm:
                case CsvExportMode.LatLon:
                case CsvExportMode.NamedCoordinateSystem:
                    return GetCsvOfGridPointsAsListString(csvExportMode, pi, delimiter, includeHeaders, useCultureInvariantNumbers);
                case CsvExportMode.Grid:
                    return GetCsvAsGridString(delimiter);
                case CsvExportMode.NormalizedGrid:
                    return GetCsvAsNormalizedGridString(delimiter);
                default:
                    return null;
            }
        }

        public IEnumerable<string> GetCsvAsGridString(char delimiter)
        {
            // Lazily yields four lines for the envelope X, Y, width and height, then one delimited
            // line per grid row from the top. Heights are in the chosen length unit, and null
            // cells are left empty.
            if (GridLayer == null)
            {
                yield break;
            }
            var grid = GridLayer.Grid;
            if (grid == null)
            {
                yield break;
            }
            var nullValue = GridLayer.NullValue;

            var extent = GridLayer.Envelope;

            // Numbers use the current culture's formatting.
            yield return extent.X.ToString();
            yield return extent.Y.ToString();
            yield return extent.Width.ToString();
            yield return extent.Height.ToString();

            var columns = grid.GetUpperBound(0) + 1;
            var rows = grid.GetUpperBound(1) + 1;
            for (int row = 0; row < rows; row++)
            {
                string gridLine = string.Empty;
                for (int col = 0; col < columns; col++)
                {
                    if (col > 0)
                    {
                        gridLine += delimiter;
                    }
                    var value = grid[col, row];
                    if (value != nullValue)
                    {
                        gridLine += value.Meters2ChosenLengthUnits(); 
                    }
                }
                yield return gridLine;
            }
        }

        public IEnumerable<string> GetCsvAsNormalizedGridString(char delimiter)
        {
            // Like the grid export, but each height is scaled to 0..1 across the statistics range
            // and written with four decimals. Null cells are written as 0.
            var grid = GridLayer?.Grid;
            if (grid == null)
            {
                yield break;
            }
            var nullValue = GridLayer.NullValue;
            var min = GridLayer.Stats.Minimum;
            var max = GridLayer.Stats.Maximum;
            var range = max - min;

            var extent = GridLayer.Envelope;

            yield return extent.X.ToString();
            yield return extent.Y.ToString();
            yield return extent.Width.ToString();
            yield return extent.Height.ToString();

            var columns = grid.GetUpperBound(0) + 1;
            var rows = grid.GetUpperBound(1) + 1;
            for (int row = 0; row < rows; row++)
            {
                string gridLine = string.Empty;
                for (int col = 0; col < columns; col++)
                {
                    if (col > 0)
                    {
                        gridLine += delimiter;
                    }
                    var value = grid[col, row];
                    if (value == nullValue)
                    {
                        gridLine += 0.ToString();
                    }
                    else
                    {
                        // Example: min 100, max 120 and a height of 105 give 0.2500.
                        gridLine += ((value - min) / range).ToString("F4");
                    }
                }
                yield return gridLine;
            }
        }

        public IEnumerable<string> GetCsvOfGridPointsAsListString(CsvExportMode csvExportMode, DotSpatial.Projections.ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false)
        {
            // Yields an optional header, then one line per data cell with x, y and the height in
            // the chosen length unit. X and Y are rounded to 8 decimals and heights to 4, and
            // invariant-culture text is used when requested.
            var data = GridPointsToPoints3D(csvExportMode, pi);
            // Any() starts the lazy point sequence once to test for data; the loops below
            // enumerate it again from the start.
            if (data == null || !data.Any())
            {
                yield break;
            }

            if (includeHeaders)
            {
                if (csvExportMode == CsvExportMode.LatLon)
                {
                    // The header names the coordinate columns for the mode, and names the height
                    // column after the layer's display name and unit.
                    yield return $"\"Longitude\"{delimiter}\"Latitude\"{delimiter}\"{DisplayName} ({CommonLib.HelperCode.Units.CurrentLengthUnitAbbreviation()})\"";
                }
                else if (csvExportMode == CsvExportMode.Utm)
                {
                    yield return $"\"UTMX(m)\"{delimiter}\"UTMY(m)\"{delimiter}\"{DisplayName} ({CommonLib.HelperCode.Units.CurrentLengthUnitAbbreviation()})\"";
                }
                else
                {
                    yield return $"\"Easting\"{delimiter}\"Northing\"{delimiter}\"{DisplayName} ({CommonLib.HelperCode.Units.CurrentLengthUnitAbbreviation()})\"";
                }
            }

            if (useCultureInvariantNumbers)
            {
                foreach (var pt in data)
                {
                    yield return
                        $"{Math.Round(pt.X, 8, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)}" +
                        $"{delimiter}" +
                        $"{Math.Round(pt.Y, 8, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)}" +
                        $"{delimiter}" +
                        $"{Math.Round((pt.Z).Meters2ChosenLengthUnits(), 4, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)}";
                }
            }
            else
            {
                foreach (var pt in data)
                {
                    yield return
                        $"{Math.Round(pt.X, 8, MidpointRounding.AwayFromZero)}" +
                        $"{delimiter}" +
                        $"{Math.Round(pt.Y, 8, MidpointRounding.AwayFromZero)}" +
                        $"{delimiter}" +
                        $"{Math.Round((pt.Z).Meters2ChosenLengthUnits(), 4, MidpointRounding.AwayFromZero)}";
                }
            }
        }

        public IEnumerable<Point3D> GridPointsToPoints3D(CsvExportMode csvExportMode, DotSpatial.Projections.ProjectionInfo pi)
        {
            // Lazily yields each data cell as a 3D point in the requested coordinates, with Z as
            // the stored height in metres. Null cells are skipped.
            if (GridLayer == null)
            {
                yield break;
            }
            var grid = GridLayer.Grid;
            if (grid == null)
            {
                yield break;
            }
            var nullValue = GridLayer.NullValue;
            var envelope = GridLayer.Envelope;
            var columns = grid.GetUpperBound(0) + 1;
            var rows = grid.GetUpperBound(1) + 1;
            DotSpatial.Projections.ProjectionInfo piUtm = null;
            if (csvExportMode == CsvExportMode.NamedCoordinateSystem)  //No need to make this if you are simply converting to lat-lon
            {
                piUtm = LayerVariables.GetUTMProjectionInfo(GridLayer.UtmZone, GridLayer.UtmNS);
            }

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    var val = grid[col, row];
                    if (val != nullValue)
                    {
                        var utmStationCoord = RasterMorphs.GridPoint2UTM(grid, envelope, col, row);
                        if (csvExportMode == CsvExportMode.LatLon)
                        {
                            System.Windows.Point convertedUtmToLl = utmStationCoord.ConvertUtmToLl(GridLayer.UtmZone + GridLayer.UtmNS);
                            yield return new Point3D(convertedUtmToLl.X, convertedUtmToLl.Y, val);
                        }
                        else if (csvExportMode == CsvExportMode.Utm)
                        {
                            yield return new Point3D(utmStationCoord.X, utmStationCoord.Y, val);
                        }
                        else
                        {
                            // For a named coordinate system, each point is reprojected from this
                            // grid's UTM zone into pi.
                            var xyz = new XYZPoint(utmStationCoord.X, utmStationCoord.Y, val);
                            var transformed = ImportExportLib.DotSpatial.DotSpatialHelpers.Reproject(xyz, piUtm, pi);
                            yield return new Point3D(transformed.X, transformed.Y, transformed.Z);
                        }
                    }
                }
            }
        }

        public static void ConvertToMeters(RasterStore raster, string units = null)
        {
            // Multiplies the grid by 0.3048 when the units are FEET, compared case-insensitively.
            // The units are taken from the raster's DataUnits unless given; any other units leave
            // the grid unchanged.
            if (units == null)
            {
                units = (raster.DataUnits ?? string.Empty).ToUpperInvariant();
            }

            var factorToMeters = 1.0;
            if (units.ToUpperInvariant() == "FEET")
            {
                factorToMeters = 0.3048;
            }

            if (factorToMeters != 1)
            {
                var adjGrid = GridHelpers.MultiplyGridByValueToNewGrid(raster.GetGrid(), raster.NullValue, factorToMeters);
                // After conversion DataUnits becomes "Unknown", so a second call with no units
                // given finds no FEET and does not scale again.
                raster.DataUnits = "Unknown";
                raster.SetGrid(adjGrid);
            }
        }

        public static double[,] Smooth(double[,] grid, double nullValue, int iterations, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // Applies the 3x3 smoothing the given number of times, each pass working on the
            // previous result. Zero or fewer iterations return the input array itself.
            if (iterations <= 0)
            {
                return grid;
            }
            for (int i = 0; i < iterations; i++)
            {
                grid = Smooth(grid, nullValue);
            }
            return grid;
        }

        public static double[,] Smooth(double[,] grid, double nullValue, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // Returns a new grid in which each data cell is the kernel-weighted mean of itself and
            // its data neighbours. Null cells stay null, and the input is not changed. Grids
            // narrower than 3 cells in either direction come back entirely null.
            int cols = grid.GetUpperBound(0) + 1;
            int rows = grid.GetUpperBound(1) + 1;
            double[,] result = GridHelpers.InitializeGridWithValue<double>(cols, rows, nullValue);
            if (cols < 3 || rows < 3)
            {
                return result;
            }
            Parallel.For(0, rows, row =>
            {

                for (int c = 0; c < cols; c++)
                {
                    //Check for cancellation at the start of each cell
                    cancellationToken.ThrowIfCancellationRequested();
                    var val = grid[c, row];
                    if (val != nullValue)
                    {
                        double divisionValue;
                        double sum = 0;
                        double kernelSum = 0;
                        bool hasNonNull = false;
                        for (int f = -1; f <= 1; f++)
                        {
                            for (int g = -1; g <= 1; g++)
                            {
                                int cc = c + f;
                                int rr = row + g;
                                if (cc < 0 || cc >= cols || rr < 0 || rr >= rows)
                                {
                                    continue;
                                }
                                val = grid[cc, rr];
                                if (val == nullValue)
                                {
                                    continue;
                                }
                                hasNonNull = true;
                                // Weights are renormalised over the neighbours present, so edges
                                // and gaps do not pull values toward zero. Example: with all nine
                                // neighbours present the weights sum to 209; at a grid corner only
                                // 41+26+26+16 = 109 apply.
                                divisionValue = SMOOTHING_KERNEL3[f + 1, g + 1];
                                sum += val * divisionValue;
                                kernelSum += divisionValue;
                            }
                        }
                        if (hasNonNull)
                        {
                            result[c, row] = sum / kernelSum;
                        }
                        else
                        {
                            result[c, row] = nullValue;
                        }
                    }
                }
            });
            return result;
        }

        public static double[,] GetSlopeGrid(double[,] grid, double nullValue, double[,] maxSlopeDirections, double cellSize, double minSlope = Double.MinValue, double maxSlope = Double.MaxValue, RangeClipMode rangeClipMode = RangeClipMode.NoClip,
            bool outputVectorLength = false, bool outputUphillAngles = false, bool outputGeographicAngles = false)  //Output horizontal distance per unit elevation change
        {
            // Scales the per-cell values from GetUnitSlopeGridInRadians by 1/cellSize and can null
            // a range of values. When maxSlopeDirections is given, it is filled with directions as
            // a side effect.
            double[,] result = GetUnitSlopeGridInRadians(grid, nullValue, maxSlopeDirections, outputVectorLength, outputUphillAngles, outputGeographicAngles);
            int cols = grid.GetUpperBound(0) + 1;
            int rows = grid.GetUpperBound(1) + 1;
            var noDataValue = nullValue;
            double invCellSize = 1 / cellSize;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    if (result[c, r] != noDataValue)
                    {
                        var slopeResult = result[c, r] * invCellSize;
                        switch (rangeClipMode)
                        {
                            // ClipInternal nulls values inside the inclusive range [minSlope,
                            // maxSlope] and keeps the rest. ClipExternal keeps only values inside
                            // that range.
                            case RangeClipMode.ClipInternal:
                                {
                                    if (slopeResult >= minSlope && slopeResult <= maxSlope)
                                    {
                                        result[c, r] = noDataValue;
                                    }
                                    else
                                    {
                                        result[c, r] = slopeResult;
                                    }
                                }
                                break;
                            case RangeClipMode.ClipExternal:
                                {
                                    if (slopeResult < minSlope || slopeResult > maxSlope)
                                    {
                                        result[c, r] = noDataValue;
                                    }
                                    else
                                    {
                                        result[c, r] = slopeResult;
                                    }
                                }
                                break;
                            case RangeClipMode.NoClip:
                            default:
                                result[c, r] = slopeResult;
                                break;
                        }
                    }
                }
            }
            return result;
        }

        public static double[,] GetUnitSlopeGridInRadians(double[,] grid, double nullValue, double[,] maxSlopeDirections, bool outputVectorLength = false, bool outputUphillAngles = false, bool outputGeographicAngles = false)
        {
            // Estimates the gradient at each data cell from its 3x3 neighbourhood and stores
            // either atan of its magnitude or 50 times the magnitude. Directions go into
            // maxSlopeDirections when given. Rates are per cell, not per metre, and null cells
            // stay null.
            int cols = grid.GetUpperBound(0) + 1;
            int rows = grid.GetUpperBound(1) + 1;
            double[,] result = GridHelpers.InitializeGridWithValue<double>(cols, rows, nullValue);
            Parallel.For(0, rows, row =>
            {
                for (int c = 0; c < cols; c++)
                {
                    if (grid[c, row] != nullValue)
                    {
                        double dzdx = 0.0;
                        double dzdy = 0.0;
                        int count;
                        int c2;
                        int r2;
                        // z[i, j] holds the neighbour at column offset i-1 and row offset j-1, or
                        // null when that neighbour is outside the grid or holds the null value.
                        double?[,] z = new double?[3, 3];
                        for (int j = -1; j <= 1; j++)
                        {
                            for (int i = -1; i <= 1; i++)
                            {
                                c2 = c + i;
                                r2 = row + j;
                                if (c2 >= 0 && c2 < cols && r2 >= 0 && r2 < rows)
                                {
                                    double localValue = grid[c2, r2];
                                    z[i + 1, j + 1] = localValue == nullValue ? (double?)null : localValue;
                                }
                                else
                                {
                                    z[i + 1, j + 1] = null;
                                }
                            }
                        }
                        //Dz/dx
                        dzdx = 0.0;
                        count = 0;
                        for (int j = 0; j <= 2; j++)
                        {
                            // A missing side neighbour falls back to the centre cell, and the
                            // difference is divided by the number of real neighbours. Both
                            // neighbours present gives a central difference over two cells; one
                            // present gives a one-sided difference. The centre row weighs 2 and
                            // the outer rows 1.
                            var left = z[0, j] ?? z[1, j];
                            var right = z[2, j] ?? z[1, j];
                            if (left != null && right != null)
                            {
                                var weight = j == 1 ? 2 : 1;
                                dzdx += weight * (right.Value - left.Value) / Math.Max(1, (z[0, j] == null ? 0 : 1) + (z[2, j] == null ? 0 : 1));
                                count += weight;
                            }
                        }
                        // The centre row always contributes, since its missing sides fall back to
                        // the centre cell, which holds data. So count is at least 2 and never
                        // zero.
                        dzdx = dzdx / count;

                        //Dz/dy
                        dzdy = 0.0;
                        count = 0;
                        for (int i = 0; i <= 2; i++)
                        {
                            // Rows grow downward, so dzdy is the rise per cell toward the bottom
                            // edge, where y decreases.
                            var top = z[i, 0] ?? z[i, 1];
                            var bottom = z[i, 2] ?? z[i, 1];
                            if (top != null && bottom != null)
                            {
                                var weight = i == 1 ? 2 : 1;
                                dzdy += weight * (bottom.Value - top.Value) / Math.Max(1, (z[i, 0] == null ? 0 : 1) + (z[i, 2] == null ? 0 : 1));
                                count += weight;
                            }
                        }
                        dzdy = dzdy / count;

                        var unitVector = Math.Sqrt((dzdx * dzdx) + (dzdy * dzdy));
                        if (outputVectorLength)
                        {
                            result[c, row] = 50 * unitVector;//Vertical change in m over 50 m horizontal distance
                        }
                        else
                        {
                            result[c, row] = Math.Atan(unitVector); //Angle in radians
                        }

                        if (maxSlopeDirections != null)
                        {
                            double slopeAngle = 0;
                            if (outputGeographicAngles)
                            {
                                // Negates dzdy to get a y-up angle, turns it downhill unless
                                // uphill is wanted, converts it to a bearing as 90 minus the
                                // angle, and wraps into -180..180. Example: ground rising to the
                                // east gives 0 degrees, which turned downhill is 180 and becomes
                                // bearing -90 (west); uphill it gives 90 (east).
                                slopeAngle = (Math.Atan2(-dzdy, dzdx).Rad2Deg());
                                if (!outputUphillAngles)
                                {
                                    slopeAngle += 180;
                                }
                                slopeAngle = 90 - slopeAngle;
                                if (slopeAngle < -180)
                                {
                                    slopeAngle += 360;
                                }

                                if (slopeAngle > 180)
                                {
                                    slopeAngle -= 360;
                                }
                            }
                            else
                            {
                                // Otherwise the angle stays in grid axes with y down, is turned
                                // downhill unless uphill is wanted, and is wrapped into 0..360.
                                slopeAngle = Math.Atan2(dzdy, dzdx).Rad2Deg();
                                if (!outputUphillAngles)
                                {
                                    slopeAngle += 180;
                                }
                                if (slopeAngle < 0)
                                {
                                    slopeAngle += 360;
                                }
                            }
                            maxSlopeDirections[c, row] = slopeAngle;
                        }
                    }
                }
            });
            return result;
        }

        public static double[,] GetMaxSlopeDirectionsGrid(double[,] grid, double nullValue, bool outputUphillAngles = false, bool outputGeographicAngles = false)
        {
            // Returns only the direction grid filled by GetUnitSlopeGridInRadians; its slope
            // output is discarded. Null cells keep the null value.
            int cols = grid.GetUpperBound(0) + 1;
            int rows = grid.GetUpperBound(1) + 1;
            double[,] result = GridHelpers.InitializeGridWithValue<double>(cols, rows, nullValue);
            GetUnitSlopeGridInRadians(grid, nullValue, result, true, outputUphillAngles, outputGeographicAngles);
            return result;
        }

        public static ElevationLayerVariables FindBestSurface(IEnumerable<System.Windows.Point> points, LayerVariablesCollection layers, out int minNullLocations)
        {
            // Chooses the active original surface with the fewest points lacking data, and the
            // earlier layer wins a tie. With no candidate it returns null and minNullLocations
            // stays int.MaxValue.
            minNullLocations = int.MaxValue;
            ElevationLayerVariables returnLayer = null;
            foreach (var l in layers)
            {
                var eLayer = l as ElevationLayerVariables;
                if (eLayer != null && eLayer.IsActive && eLayer.SurfaceType == SurfaceType.OriginalSurface)
                {
                    var count = eLayer.CountNullLocations(points);
                    if (count < minNullLocations)
                    {
                        minNullLocations = count;
                        returnLayer = eLayer;
                    }
                }
            }
            return returnLayer;
        }

        /// <param name="rasterStore1">The reference surface</param>
        /// <param name="rasterStore2">The surface being compared against the reference surface</param>
        public static RasterStore CreateErrorFromPlaneMap(RasterStore rasterStore1, RasterStore rasterStore2, bool calculateAbovePlaneAsPositive, string rasterName)
        {
            // Builds a difference raster on the reference surface's envelope, starting from a
            // clone of the reference store. The compared surface is cut to that envelope, and
            // cells where either grid is null become null.
            var differenceRasterStore = rasterStore1.Clone();
            differenceRasterStore.RasterName = rasterName;

            var grid1 = rasterStore1.GetGrid(); //reference surface - Not clipped
            var grid2 = rasterStore2.GetGridSubset(rasterStore1.Envelope); //surface being compared against reference surface

            var gridDiff = new double[grid1.GetLength(0), grid2.GetLength(1)];
            var nullValue = rasterStore1.NullValue;


            Parallel.For(0, grid1.GetLength(0), x =>
            {
                for (int y = 0; y < grid1.GetLength(1); y++)
                {
                    var xy1 = grid1[x, y];
                    var xy2 = grid2[x, y];

                    if (xy1 != nullValue && xy2 != nullValue)
                    {
                        if (calculateAbovePlaneAsPositive)//If the second grid has a higher elevation, the difference value will be positive
                        {
                            gridDiff[x, y] = xy2 - xy1;
                        }
                        else//If the second grid has a lower elevation, the difference value will be positive
                        {
                            gridDiff[x, y] = xy1 - xy2;
                        }
                    }
                    else
                    {
                        gridDiff[x, y] = nullValue;
                    }
                }
            });

            differenceRasterStore.SetGrid(gridDiff);
            // The result is coloured with the continuous table selected at the time of the call.
            differenceRasterStore.ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable();
            differenceRasterStore.NullValue = rasterStore1.NullValue;
            return differenceRasterStore;
        }

        public void ScaleElevations(double scale)
        {
            // Multiplies every data cell by scale in place. It then resets the bitmap and the
            // altitude-range markers, so the next drawing recomputes its colour range from the new
            // heights.
            double[,] grid = GridLayer.Grid;
            double nullValue = GridLayer.NullValue;
            int columnCount = grid.GetLength(0);
            int rowCount = grid.GetLength(1);

            // Columns run in parallel, and each iteration touches only its own column.
            Parallel.For(0, columnCount, x =>
            {
                for (int y = 0; y < rowCount; y++)
                {
                    double value = grid[x, y];
                    if (value != nullValue)
                    {
                        grid[x, y] = value * scale;
                    }
                }
            });
            GridLayer.Grid = grid;
            _elevationBitmap = null;
            BitmapAltitudeRangeMin = double.MaxValue;
            BitmapAltitudeRangeMax = double.MinValue;
            ClearThumbviewCache();
        }

        public override double GetDistanceTo(System.Windows.Point queryLocationUtm)
        {
            // A layer without a grid reports positive infinity as its distance.
            return GridLayer?.ToRasterStore().GetDistanceTo(queryLocationUtm) ?? double.PositiveInfinity;
        }

        public ElevationLayerVariables Clone()
        {
            // Copies the units, the names, a clone of the grid and the surface type; selection,
            // colour tables and bitmaps are not carried over, and opacity is left at the base
            // default. On a fresh object the GridLayer setter finds no old grid, so it does not
            // touch the selection.
            return new ElevationLayerVariables()
            {
                DataUnits = DataUnits,
                DisplayName = DisplayName,
                Name = Name,
                GridLayer = GridLayer.Clone(),
                SurfaceType = SurfaceType
            };
        }

        #endregion

        #region Overrides

        #region IDisposable Support

        private bool _disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            // Assigning GridLayer null runs its setter, which drops the bitmap and hull caches and
            // raises a change notification; the thumbnail is then cleared. Repeated calls do
            // nothing.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    GridLayer = null;
                    ClearThumbviewCache();
                    Thumbview = null;
                }
                _disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #endregion

        #region Private
        /// <summary>
        /// Backing grid. The lookups read it directly, and only the constructors and the GridLayer
        /// setter write it.
        /// </summary>
        private SerializableGridLayer _gridLayer;
        private string _dataUnits;
        private bool _sourceColorIsARGBByte;
        #endregion
    }
}
