/*
 * A dialog that sets export options for a grid control file and warns when the output would break
 * the size limits of the AgL2 type. On load it derives the design and cut/fill grids from the
 * three surfaces, runs the size check, and proposes a pixel size twice the design grid's.
 * checkFileSize caches the computed grid in FileSizeBlob and recomputes it only when all three
 * tuple parts are null. Resampling clears that cache and rebuilds both grids from the first,
 * unresampled copies. Changing FieldLevelIIType reruns the check, and only OK clears IsCancelled.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using g3;
using ImportExportLib;
using ImportExportLib.DotGPS;
using ImportExportLib.DotGPS.HelperCode;
using ImportExportLib.DotGPS.Trimble;
using MapLib;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.TextFormatting;
using static ControlGradeDesign.ExportControlFileModel;


namespace ControlGradeDesign
{
    /// <summary>
    /// Interaction logic for WindowExportDotGpsOptions.xaml
    /// </summary>
    public partial class WindowExportDotGpsOptions : WindowBase
    {
        #region Constructor

        public WindowExportDotGpsOptions(
            ElevationLayerVariables elevationSurface,
            ElevationLayerVariables designSurface,
            ElevationLayerVariables cutFillSurface, 
            XYZPoint masterBenchLocation)
        {
            InitializeComponent();
            Loaded += windowExportDotGpsOptions_Loaded;
            // Stays true unless OK is pressed, so closing the window any other way counts as a
            // cancellation.
            IsCancelled = true;
            ElevationSurface = elevationSurface;            
            DesignSurface = designSurface;            
            CutFillSurface = cutFillSurface;
            MasterBenchLocation = masterBenchLocation;
        }

        #endregion

        #region Event handlers

        void windowExportDotGpsOptions_Loaded(object sender, RoutedEventArgs e)
        {
            // Both grids come from the three surfaces together; the rest of the dialog works only
            // on these grids.
            var (designGrid, cutFillGrid) = ExportControlFileModel.GetTrimbleElevationGrids(
                ElevationSurface, DesignSurface, CutFillSurface
            );

            DesignGrid = designGrid;
            CutFillGrid = cutFillGrid;

            // Runs before NewPixelSize is set, so the first check uses the grids' own pixel size.
            checkFileSize();

            // A starting suggestion for resampling: a 0.5 design pixel proposes 1.0.
            NewPixelSize = DesignGrid.PixelSize * 2;
        }

        void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            IsCancelled = false;
            Close();
        }

        void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Reached through the dependency property callback when the export type changes.
        /// FileSizeBlob is still cached, so only the thresholds and messages are re-evaluated
        /// against the new type.
        /// </summary>
        void fieldLevelIITypePropertyChanged()
        {
            FileSizeIsOk = true;
            checkFileSize();
        }

        #endregion

        #region Public properties

        public bool IsCancelled { get; set; }

        public ElevationLayerVariables ElevationSurface { get; set; }

        public ElevationLayerVariables DesignSurface { get; set; }

        public ElevationLayerVariables CutFillSurface { get; set; }

        public SerializableGridLayer DesignGrid { get; set; }

        public SerializableGridLayer CutFillGrid { get; set; }

        public SerializableGridLayer OriginalDesignGrid { get; set; }

        public SerializableGridLayer OriginalCutFillGrid { get; set; }

        public XYZPoint MasterBenchLocation { get; set; }

        public FieldLevelIITypes FieldLevelIIType
        {
            get { return (FieldLevelIITypes)GetValue(FieldLevelIITypeProperty); }
            set { SetValue(FieldLevelIITypeProperty, value); }
        }

        /// <summary>
        /// The default is Tmx, and the callback fires only when the value actually changes, not for
        /// the default.
        /// </summary>
        public static readonly DependencyProperty FieldLevelIITypeProperty = DependencyProperty.Register(
            "FieldLevelIIType", typeof(FieldLevelIITypes), typeof(WindowExportDotGpsOptions),
            new FrameworkPropertyMetadata(FieldLevelIITypes.Tmx, OnFieldLevelIITypePropertyChanged));

        public static void OnFieldLevelIITypePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WindowExportDotGpsOptions)d).fieldLevelIITypePropertyChanged();
        }

        public double RowDirectionDegrees
        {
            get { return (double)GetValue(RowDirectionDegreesProperty); }
            set { SetValue(RowDirectionDegreesProperty, value); }
        }
        public static readonly DependencyProperty RowDirectionDegreesProperty =
            DependencyProperty.Register(
            nameof(RowDirectionDegrees),
            typeof(double),
            typeof(WindowExportDotGpsOptions),
            new PropertyMetadata(0d));



        public double NewPixelSize
        {
            get { return (double)GetValue(NewPixelSizeProperty); }
            set { SetValue(NewPixelSizeProperty, value); }
        }
        public static readonly DependencyProperty NewPixelSizeProperty =
            DependencyProperty.Register(
            nameof(NewPixelSize),
            typeof(double),
            typeof(WindowExportDotGpsOptions),
            new PropertyMetadata(2d));

        public int OutputPixelCount
        {
            get { return (int)GetValue(OutputPixelCountProperty); }
            set { SetValue(OutputPixelCountProperty, value); }
        }
        public static readonly DependencyProperty OutputPixelCountProperty =
            DependencyProperty.Register(
            nameof(OutputPixelCount),
            typeof(int),
            typeof(WindowExportDotGpsOptions),
            new PropertyMetadata(-1));

        /// <summary>
        /// Cache of the computed output grid. When all three parts are default it has not been
        /// computed yet; buttonResample_Click resets it to force a new computation.
        /// </summary>
        public (TrimbleGrid Bottom, XYZPoint BearingA, short[] data) FileSizeBlob { get; set; }

        #endregion

        #region Dependency properties

        public string FmxFileSizeMessage
        {
            get { return (string)GetValue(FmxFileSizeMessageProperty); }
            set { SetValue(FmxFileSizeMessageProperty, value); }
        }
        public static readonly DependencyProperty FmxFileSizeMessageProperty =
            DependencyProperty.Register(
            nameof(FmxFileSizeMessage),
            typeof(string),
            typeof(WindowExportDotGpsOptions),
            new PropertyMetadata(string.Empty));


        
        public bool FileSizeIsOk
        {
            get { return (bool)GetValue(FileSizeIsOkProperty); }
            set { SetValue(FileSizeIsOkProperty, value); }
        }
        public static readonly DependencyProperty FileSizeIsOkProperty =
            DependencyProperty.Register(
            nameof(FileSizeIsOk),
            typeof(bool),
            typeof(WindowExportDotGpsOptions),
            new PropertyMetadata(true));


        public string FmxFilePixelToWidthRatioMessage
        {
            get { return (string)GetValue(FmxFilePixelToWidthRatioMessageProperty); }
            set { SetValue(FmxFilePixelToWidthRatioMessageProperty, value); }
        }
        public static readonly DependencyProperty FmxFilePixelToWidthRatioMessageProperty =
            DependencyProperty.Register(
            nameof(FmxFilePixelToWidthRatioMessage),
            typeof(string),
            typeof(WindowExportDotGpsOptions),
            new PropertyMetadata(string.Empty));

        public bool PixelToWidthRatioIsOk
        {
            get { return (bool)GetValue(PixelToWidthRatioIsOkProperty); }
            set { SetValue(PixelToWidthRatioIsOkProperty, value); }
        }
        public static readonly DependencyProperty PixelToWidthRatioIsOkProperty =
            DependencyProperty.Register(
            nameof(PixelToWidthRatioIsOk),
            typeof(bool),
            typeof(WindowExportDotGpsOptions),
            new PropertyMetadata(true));

        #endregion

        #region Private methods


        void checkFileSize()
        {
            // Deconstruction is by position, so tempGrid receives Bottom and bottom receives
            // BearingA.
            var (tempGrid, bottom, data) = FileSizeBlob;
            if(tempGrid == null && bottom == null && data == null)
            {
                // The envelope covers both rasters at the design pixel size and is laid out from
                // the bench location and the row direction.
                var specs = FieldLevelII_DotGPS_TMX_Export.FindEnclosingEnvelope(
                    DesignGrid.ToRasterStore(),
                    CutFillGrid.ToRasterStore(),
                    DesignGrid.PixelSize,
                    MasterBenchLocation,
                    RowDirectionDegrees
                    );

                FileSizeBlob = FieldLevelII_DotGPS_TMX_Export.GetDotGpsGridFromUtmGrid(
                    CutFillGrid.ToRasterStore(),
                    specs, 
                    true
                );
            }
            // The pixel count is the size of the Bottom grid of the cached result.
            OutputPixelCount = (int)FileSizeBlob.Bottom.getSize();

            // The limit applies only to AgL2. The size estimate assumes two bytes per pixel, which
            // matches the short[] data: 600,000 pixels gives 1.20MB.
            if (OutputPixelCount > 500000 && FieldLevelIIType == FieldLevelIITypes.AgL2)
            {
                FmxFileSizeMessage = "It is likely that your control file will end up being too large (it is a bit larger than "
                    + ((OutputPixelCount * 2) / 1000000d).ToString("N2") + "MB). " +
                        "You should increase the pixel size in order to decrease the file size. " +
                        "Alternatively, if you need the higher definition, you could divide your design into smaller sub-regions.";

                FileSizeIsOk = false;
            }
            else
            {
                FmxFileSizeMessage = "Your file size will likely be less than the maximum amount. Yahoo!";
                FileSizeIsOk = true;
            }
            // Compares the longest edge with the cut/fill pixel size. A 300m by 100m grid with
            // 0.5m pixels gives 600 > 500 and fails; with 1m pixels it gives 300 and passes.
            if (Math.Max(CutFillGrid.Envelope.Width, CutFillGrid.Envelope.Height) / CutFillGrid.PixelSize > 500
                    && FieldLevelIIType == FieldLevelIITypes.AgL2)
            {
                FmxFilePixelToWidthRatioMessage = "Your longest edge ("
                    + Math.Max(CutFillGrid.Envelope.Width, CutFillGrid.Envelope.Height)
                    + "m) must not be more than 500X your pixel size ("
                    + CutFillGrid.PixelSize + "m).";
                PixelToWidthRatioIsOk = false;
            }
            else
            {
                FmxFilePixelToWidthRatioMessage = "";
                PixelToWidthRatioIsOk = true;
            }
        }

        void buttonResample_Click(object sender, RoutedEventArgs e)
        {
            // Clears the cache first, so the next checkFileSize recomputes from the resampled
            // grids instead of reusing the old result.
            FileSizeBlob = (default, default, default);

            // A floating-point remainder: 1.75 passes, while 1.1 leaves 0.1 and is rejected.
            if (NewPixelSize % 0.25 != 0d)
            {
                MessageBox.Show("The new pixel size must be a multiple of 0.25.");
                return;
            }
            // A larger pixel is required only when a check has failed; otherwise a finer pixel
            // size is allowed.
            if(!FileSizeIsOk || !PixelToWidthRatioIsOk)
            {
                if(DesignGrid.PixelSize >= NewPixelSize)
                {
                    MessageBox.Show("The new pixel size must be larger than your current pixel size in order to make things right");
                    return;
                }
            }

            // The originals are kept from the first resample, so every later resample starts from
            // unresampled data and errors do not build up across repeated clicks.
            if(OriginalDesignGrid == null)
            {
                OriginalDesignGrid = DesignGrid.Clone();
            }
            if (OriginalCutFillGrid == null)
            {
                OriginalCutFillGrid = CutFillGrid.Clone();
            }

            DesignGrid = OriginalDesignGrid.Resample(
                NewPixelSize, 
                "Serialized Grid"
            );
            CutFillGrid = OriginalCutFillGrid.Resample(
                NewPixelSize,
                "Serialized Grid"
            );
            

            // The two grids are resampled independently, so their envelopes can come out
            // different.
            if (DesignGrid.Envelope != CutFillGrid.Envelope)
            {
                MessageBox.Show("The size of the design layer does not exactly match the cut/fill layer. " +
                    "It's probably not critical but it shouldn't have happened. The bozo who wrote this code would be interested in understanding how it happened. " +
                    "Please contact someone at support.example and send them this project file so they can sort it out.", "This is odd");
            }

            // Rebuilds the cache and refreshes both messages and flags for the new pixel size.
            checkFileSize();
        }

        #endregion
    }
}
