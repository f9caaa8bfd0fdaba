/*
 * A dialog that previews triangle simplification of a raster surface before export. Setting
 * SurfaceToSimplify builds the full mesh and its offset. Each change to TriangulationQuality
 * discards SimplifiedMesh and kicks a throttle, which is created in the Loaded handler and reruns
 * simplification off the UI thread with an error estimate. OK cancels any pending preview,
 * simplifies without the error estimate if no current mesh exists, and closes. Callers then read
 * SimplifiedMesh, MeshOffset and IsCancelled.
 */
using CommonLib.HelperCode;
using g3;
using ImportExportLib;
using MapLib;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;


namespace ControlGradeDesign
{
    /// <summary>
    /// Interaction logic for WindowExportEzigradeOptions.xaml
    /// </summary>
    public partial class WindowExportEzigradeOptions : CommonWindows.HelperCode.WindowBase
    {
        /// <summary>
        /// The full-resolution mesh built from the raster; every simplification starts from it.
        /// </summary>
        DMesh3 _completeMesh;
        /// <summary>
        /// Returned together with the mesh by ToMesh and passed into the error calculation so the
        /// mesh lines up with the raster.
        /// </summary>
        public Point MeshOffset = new Point(0d, 0d);
        /// <summary>
        /// Null means no mesh matches the current quality yet.
        /// </summary>
        public DMesh3 SimplifiedMesh;

        public WindowExportEzigradeOptions()
        {
            InitializeComponent();
            Loaded += windowExportEzigradeOptions_Loaded;

        }
        void windowExportEzigradeOptions_Loaded(object sender, RoutedEventArgs e)
        {
            // Built here and stored in a dependency property; quality changes kick it to run
            // previewQuality_Elapsed.
            SimplifyThrottle = new DispatcherThrottle(250, previewQuality_Elapsed);
        }

        #region Public properties

        public RasterStoreFast SurfaceToSimplify
        {
            get { return (RasterStoreFast)GetValue(SurfaceToSimplifyProperty); }
            set { SetValue(SurfaceToSimplifyProperty, value); }
        }

        public static readonly DependencyProperty SurfaceToSimplifyProperty =
            DependencyProperty.Register("SurfaceToSimplify", typeof(RasterStoreFast), typeof(WindowExportEzigradeOptions),
                new PropertyMetadata(null, surfaceToSimplifyProperty_Changed));
        static void surfaceToSimplifyProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var thisWindow = d as WindowExportEzigradeOptions;
            // A null surface is ignored, so clearing the property keeps the previous mesh.
            if(thisWindow != null && thisWindow.SurfaceToSimplify != null)
            {
                thisWindow.populateMeshFrom(thisWindow.SurfaceToSimplify);
            }
        }

        public BusyStatus BusyStatus
        {
            // When no value is set, the getter creates a BusyStatus and stores it, so callers
            // never get null.
            get { return (BusyStatus)GetValue(BusyStatusProperty) ?? (BusyStatus = new BusyStatus()); }
            set { SetValue(BusyStatusProperty, value); }
        }
        public static readonly DependencyProperty BusyStatusProperty =
            DependencyProperty.Register("BusyStatus", typeof(BusyStatus), typeof(WindowExportEzigradeOptions),
                new PropertyMetadata());

        #endregion

        #region Functions
        void populateMeshFrom(RasterStoreFast toExport)
        {
            (_completeMesh, MeshOffset) = toExport.ToMesh();
        }

        #endregion


        #region Dependency Properties

        public double TriangulationQuality
        {
            get { return (double)GetValue(TriangulationQualityProperty); }
            // Clamps the value to the range 1 to 100, so 150 becomes 100 and 0 becomes 1. Only
            // assignments through this wrapper are clamped, because WPF bindings call SetValue
            // directly.
            set { SetValue(TriangulationQualityProperty, Math.Max(1d, Math.Min(value, 100d))); }
        }

        public static readonly DependencyProperty TriangulationQualityProperty =
            DependencyProperty.Register("TriangulationQuality", typeof(double), typeof(WindowExportEzigradeOptions),
                new PropertyMetadata(100d, onTriangulationQualityProperty_Changed));
        static void onTriangulationQualityProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var thisWindow = d as WindowExportEzigradeOptions;
            if(thisWindow != null)
            {
                // Drops the stale mesh so that OK recomputes if the preview has not finished.
                thisWindow.SimplifiedMesh = null;
                thisWindow.SimplifyThrottle.Kick();
            }
        }

        public DispatcherThrottle SimplifyThrottle
        {
            get { return (DispatcherThrottle)GetValue(SimplifyThrottleProperty); }
            set { SetValue(SimplifyThrottleProperty, value); }
        }

        public static readonly DependencyProperty SimplifyThrottleProperty =
            DependencyProperty.Register("SimplifyThrottle", typeof(DispatcherThrottle), typeof(WindowExportEzigradeOptions),
                new PropertyMetadata());

        /// <summary>
        /// Assigns both the mesh and its error; after the await both assignments happen together.
        /// </summary>
        async Task previewQuality_Elapsed(CancellationToken canceller = default(CancellationToken))
        {        
            (SimplifiedMesh, ErrorDirtPerAreaChosenUnits) = await simplifyTheMesh(
                _completeMesh, 
                MeshOffset,
                SurfaceToSimplify, 
                TriangulationQuality, withErrorCalculation: true, 
                BusyStatus.ProgressChangedEventHandler,
                canceller
            );
        }

        static async Task<(DMesh3 simplifiedMesh, double accuracy)> simplifyTheMesh(
            DMesh3 meshToSimplify, 
            Point meshOffset, 
            RasterStoreFast rasterToSimplify, 
            double quality,
            bool withErrorCalculation,
            System.ComponentModel.ProgressChangedEventHandler progressChanged = null,
            CancellationToken canceller = default(CancellationToken))
        {
            DMesh3 simplifiedMesh = null;
            // The simplification runs on a worker thread and honors the canceller.
            await Task.Run(()=> 
            {
                //The quality is how close to the desired number of triangles - the mesh's quality of representing the raster
                simplifiedMesh = meshToSimplify.SimplifyMeshByTrianglePercentage(
                    quality, canceller: canceller);
            });
            // Overwritten in both branches below.
            var error = System.Double.NaN;
            // At quality 100, or when the estimate is not requested, the error is reported as 0
            // without being computed.
            if (withErrorCalculation && quality < 100d)
            {
                var raster = rasterToSimplify;
                    // Converts the average difference from cubic meters to the chosen volume
                    // units, then divides by one square meter expressed in the chosen area units,
                    // which gives volume per chosen area unit.
                    error = CommonLib.HelperCode.Units.CubicMeters2ChosenVolumeUnits(
                        await Task.Run(()=> 
                        {
                            return simplifiedMesh.AverageDiffFromGridLayer(
                        meshOffset, raster, canceller: canceller);
                        })) / CommonLib.HelperCode.Units.SquareMeters2ChosenAreaUnits(1d);
            }
            else
            {
                error = 0d;
            }

            return (simplifiedMesh, error);
        }

        public double ErrorDirtPerAreaChosenUnits
        {
            get { return (double)GetValue(ErrorDirtPerAreaChosenUnitsProperty); }
            set { SetValue(ErrorDirtPerAreaChosenUnitsProperty, value); }
        }
        public static readonly DependencyProperty ErrorDirtPerAreaChosenUnitsProperty =
            DependencyProperty.Register("ErrorDirtPerAreaChosenUnits", typeof(double), typeof(WindowExportEzigradeOptions),
                new PropertyMetadata(0d));

        #endregion

        #region Event handlers

        public bool IsCancelled = true;
        async void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            IsCancelled = false;
            // Stops any pending preview so it cannot overwrite the mesh while the window closes.
            SimplifyThrottle.Cancel();

            // Recomputes only when no preview mesh matches the current quality. The error is
            // skipped, so ErrorDirtPerAreaChosenUnits becomes 0.
            if (SimplifiedMesh == null)
            {
                using (BusyStatus.Start("Exporting .ezigrade"))
                {
                    //The quality is how close to the desired number of triangles - the mesh's quality of representing the raster
                    (SimplifiedMesh, ErrorDirtPerAreaChosenUnits) = await simplifyTheMesh(
                        _completeMesh,
                        MeshOffset,
                        SurfaceToSimplify,
                        TriangulationQuality, withErrorCalculation: false
                    );
                }
            }
            
            Close();
        }

        void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Reset explicitly so the window still reports a cancellation here.
            IsCancelled = true;
            Close();
        }

        #endregion





    }
}
