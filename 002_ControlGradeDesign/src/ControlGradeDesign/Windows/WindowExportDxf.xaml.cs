/*
 * Exports a grid layer's elevation surface to DXF as point entities or as a triangulated mesh of
 * 3D faces, with an STL path for mesh exports, reprojecting coordinates from the layer's UTM zone
 * into a chosen coordinate system. Setting ToExport builds the full mesh and sets up the UTM
 * projection. Changing TriangulationQuality clears the cached preview mesh and asks a throttle to
 * rebuild it on a background task, along with an error estimate. The OK handler picks a file and
 * target projection, then writes the file on a worker thread while posting progress to BusyStatus
 * through the dispatcher.
 */
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using DotSpatial.Data;
using DotSpatial.Projections;
using g3;
using ImportExportLib;
using MapLib;
using Messaging;
using netDxf;
using netDxf.Entities;
using Ookii.Dialogs.Wpf;
using ScriptableActions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using UnlockLib;
using CommonLib.HelperCode;
using Microsoft.Win32;
using ImportExportLib.DotSpatial;
using System.Threading.Tasks;
using System.Threading;

namespace ControlGradeDesign.Windows
{
    /// <summary>
    /// Interaction logic for WindowExportDxf.xaml
    /// </summary>
    public partial class WindowExportDxf : CommonWindows.HelperCode.WindowBase
    {
        /// <summary>
        /// Read by the caller after the window closes; set true only after a completed DXF export
        /// or from the STL exporter's result, and false on failure, cancel or when no points are
        /// found.
        /// </summary>
        public bool Succeeded = false;

        /// <summary>
        /// Assigning this triggers toExportProperty_Changed, which builds the full-resolution mesh
        /// and UTM settings that every export path relies on.
        /// </summary>
        public static readonly DependencyProperty ToExportProperty = DependencyProperty.Register("ToExport", typeof(ElevationLayerVariables), typeof(WindowExportDxf),
                new PropertyMetadata(null, toExportProperty_Changed));

        public static readonly DependencyProperty BusyStatusProperty = DependencyProperty.Register("BusyStatus", typeof(BusyStatus), typeof(WindowExportDxf),
            new PropertyMetadata());

        public static readonly DependencyProperty ExportPointsProperty = DependencyProperty.Register("ExportPoints", typeof(bool), typeof(WindowExportDxf),
                           new PropertyMetadata(false));

        /// <summary>
        /// Defaults to 100, which means no simplification; the change callback invalidates the
        /// cached SimplifiedMesh.
        /// </summary>
        public static readonly DependencyProperty TriangulationQualityProperty = DependencyProperty.Register("TriangulationQuality", typeof(double), typeof(WindowExportDxf),
                           new PropertyMetadata(100.0, onTriangulationQualityProperty_Changed));

        /// <summary>
        /// Created in the Loaded handler rather than the constructor, so it is null until the
        /// window has loaded.
        /// </summary>
        public static readonly DependencyProperty SimplifyThrottleProperty = DependencyProperty.Register("SimplifyThrottle", typeof(DispatcherThrottle), typeof(WindowExportDxf),
                           new PropertyMetadata());

        /// <summary>
        /// Average elevation difference between the simplified mesh and the source grid, stored as
        /// volume per unit area in the user's chosen units; 0 when no simplification is applied.
        /// </summary>
        public static readonly DependencyProperty ErrorDirtPerAreaChosenUnitsProperty = DependencyProperty.Register("ErrorDirtPerAreaChosenUnits", typeof(double), typeof(WindowExportDxf),
                           new PropertyMetadata(0.0));

        /// <summary>
        /// Preview result of the latest throttled simplification; null means it must be rebuilt,
        /// which the mesh export does on demand.
        /// </summary>
        public static readonly DependencyProperty SimplifiedMeshProperty = DependencyProperty.Register("SimplifiedMesh", typeof(DMesh3), typeof(WindowExportDxf),
                           new PropertyMetadata());

        public static readonly DependencyProperty CoordinateParametersProperty = DependencyProperty.Register("CoordinateParameters", typeof(CoordinateParams), typeof(WindowExportDxf),
                           new PropertyMetadata());

        /// <summary>
        /// Display string built from the grid layer's UTM zone number followed by its hemisphere
        /// value.
        /// </summary>
        public static readonly DependencyProperty ProjVarUtmZoneProperty = DependencyProperty.Register("ProjVarUtmZone", typeof(string), typeof(WindowExportDxf),
                           new PropertyMetadata(String.Empty));

        /// <summary>
        /// When non-null, the OK handler writes to this path and skips the save dialog.
        /// </summary>
        private string _overrideFileName = null;

        public WindowExportDxf()
        {
            InitializeComponent();
            // The throttle needs the window's dispatcher, so it is set up once the window has
            // loaded.
            Loaded += windowExportDxf_Loaded;
            CoordinateParameters = new CoordinateParams();
        }

        void windowExportDxf_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs previewQuality_Elapsed at background dispatcher priority, with 250 as the
            // throttle interval, so rapid quality changes do not each start a simplification.
            SimplifyThrottle = new DispatcherThrottle(250, previewQuality_Elapsed, false, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Prepares the window to overwrite the specified path (e.g. from a context menu action "Export Asset").
        /// </summary>
        public WindowExportDxf PresetFileName(string chosenFileName)
        {
            // Returns this so the call can be chained right after construction.
            _overrideFileName = chosenFileName;
            return this;
        }

        public List<IExportAsMarkers> Markers { get; set; }

        public List<IExportToLineworkWithUtmInfo> Lines { get; set; }

        /// <summary>
        /// Full-resolution mesh built from the grid layer; its vertices are relative to
        /// _meshOffset, not absolute UTM coordinates.
        /// </summary>
        DMesh3 _completeMesh;
        /// <summary>
        /// XY offset returned with the mesh; it is added back to every vertex on export and passed
        /// to the error calculation.
        /// </summary>
        System.Windows.Point _meshOffset = new System.Windows.Point(0, 0);

        public ElevationLayerVariables ToExport
        {
            get
            {
                return (ElevationLayerVariables)this.GetValue(ToExportProperty);
            }
            set
            {
                this.SetValue(ToExportProperty, value);
            }
        }

        private static void toExportProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var exportDxf = d as WindowExportDxf;
            if (exportDxf != null && exportDxf.ToExport != null)
            {
                // The mesh is rebuilt each time a new layer is assigned, so the previews and
                // exports that follow use that layer's data.
                exportDxf.populateMeshFrom(exportDxf.ToExport);
                // If the zone is 33 and UtmNS is "N", this gives "33N".
                exportDxf.ProjVarUtmZone = exportDxf.ToExport.GridLayer.UtmZone.ToString() + exportDxf.ToExport.GridLayer.UtmNS;
                // Sets UTM as the initial target system, which the OK handler keeps unless the
                // user picks LatLon or a named system.
                exportDxf.CoordinateParameters.SetProjectionToUtm(exportDxf.ToExport.GridLayer.UtmZone, exportDxf.ToExport.GridLayer.UtmNS);
            }
        }

        public BusyStatus BusyStatus
        {
            get
            {
                // The first read on a null value creates a BusyStatus and stores it through the
                // setter, so later reads return the same instance.
                return (BusyStatus)this.GetValue(BusyStatusProperty) ?? (BusyStatus = new BusyStatus());
            }
            set
            {
                this.SetValue(BusyStatusProperty, value);
            }
        }

        /// <summary>
        /// Item1 of the ToMesh result is the mesh and Item2 is the offset its vertices are relative
        /// to.
        /// </summary>
        void populateMeshFrom(ElevationLayerVariables toExport)
        {
            var populated = toExport.GridLayer.ToMesh();
            _completeMesh = populated.Item1;
            _meshOffset = populated.Item2;
        }

        public bool ExportPoints
        {
            get
            {
                return (bool)this.GetValue(ExportPointsProperty);
            }
            set
            {
                this.SetValue(ExportPointsProperty, value);
            }
        }

        public double TriangulationQuality
        {
            get
            {
                return (double)this.GetValue(TriangulationQualityProperty);
            }
            set
            {
                // Values assigned through this setter are clamped to 1 through 100, so 150 becomes
                // 100 and 0.5 becomes 1.
                this.SetValue(TriangulationQualityProperty, Math.Max(1.0, Math.Min(value,100.0)));
            }
        }

        private static void onTriangulationQualityProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var exportDxf = d as WindowExportDxf;
            if (exportDxf != null)
            {
                // Clearing the preview first means an export started before the throttle fires
                // simplifies again at the new quality instead of using a stale mesh.
                exportDxf.SimplifiedMesh = null;
                // Asks the throttle to run previewQuality_Elapsed, which refills SimplifiedMesh.
                exportDxf.SimplifyThrottle.Kick();
            }
        }

        public DispatcherThrottle SimplifyThrottle
        {
            get
            {
                return (DispatcherThrottle)this.GetValue(SimplifyThrottleProperty);
            }
            set
            {
                this.SetValue(SimplifyThrottleProperty, value);
            }
        }

        async Task previewQuality_Elapsed(CancellationToken canceller = default(CancellationToken))
        {
            // The quality is read once here so the value used matches the one that triggered this
            // run, even if the slider moves while it is running.
            var quality = TriangulationQuality;

            SimplifiedMesh = await simplifyTheMesh(_completeMesh, quality, true, canceller);
        }

        /// <summary>
        /// Simplifies on a worker thread, then optionally measures how far the result deviates from
        /// the grid layer. The awaits resume on the calling dispatcher thread, so the dependency
        /// property assignments after them are made on the UI thread.
        /// </summary>
        async Task<DMesh3> simplifyTheMesh(DMesh3 meshToSimplify, double quality, bool withErrorCalculation, CancellationToken canceller = default(CancellationToken))
        {
            DMesh3 mesh;
            // SimplifyMeshByTrianglePercentage receives the quality as a percentage of triangles;
            // the canceller lets the throttle stop an outdated run.
            mesh = await Task.Run(() =>
            {
                return meshToSimplify.SimplifyMeshByTrianglePercentage(quality, null, canceller);
            });

            // At quality 100 the mesh is unsimplified, so the comparison is skipped and the error
            // is reported as 0.
            if (withErrorCalculation && quality < 100)
            {
                var gridLayer = ToExport.GridLayer;
                var errorM3 = await Task.Run(() =>
                {
                    return mesh.AverageDiffFromGridLayer(_meshOffset, gridLayer, null, canceller);
                });
                // The average difference is treated as cubic meters and divided by one square
                // meter converted to the chosen area units, giving volume per area in the user's
                // units.
                ErrorDirtPerAreaChosenUnits = CommonLib.HelperCode.Units.CubicMeters2ChosenVolumeUnits(errorM3) / CommonLib.HelperCode.Units.SquareMeters2ChosenAreaUnits(1);
            }
            else
            {
                // Reached for full quality and for exports that pass withErrorCalculation false,
                // so the exported mesh resets the displayed error to 0.
                ErrorDirtPerAreaChosenUnits = 0;
            }

            return mesh;
        }

        public double ErrorDirtPerAreaChosenUnits
        {
            get
            {
                return (double)this.GetValue(ErrorDirtPerAreaChosenUnitsProperty);
            }
            set
            {
                this.SetValue(ErrorDirtPerAreaChosenUnitsProperty, value);
            }
        }

        public DMesh3 SimplifiedMesh
        {
            get
            {
                return (DMesh3)this.GetValue(SimplifiedMeshProperty);
            }
            set
            {
                this.SetValue(SimplifiedMeshProperty, value);
            }
        }

        public CoordinateParams CoordinateParameters
        {
            get
            {
                return (CoordinateParams)this.GetValue(CoordinateParametersProperty);
            }
            set
            {
                this.SetValue(CoordinateParametersProperty, value);
            }
        }
        public string ProjVarUtmZone
        {
            get
            {
                return (string)this.GetValue(ProjVarUtmZoneProperty);
            }
            set
            {
                this.SetValue(ProjVarUtmZoneProperty, value);
            }
        }

        private async void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // The preset path takes priority; the save dialog is shown only when no path was
            // preset.
            string filename = _overrideFileName;

            if (_overrideFileName == null)
            {
                // The STL filter is offered only for mesh exports, because the point export path
                // never writes STL.
                var saver = new SaveFileDialog()
                {
                    Filter = ExportPoints ? "DXF files (*.dxf)|*.dxf|All files (*.*)|*.*" : "DXF files (*.dxf)|*.dxf|Stereolithography files (*.stl)|*.stl|All files (*.*)|*.*",
                    AddExtension = true,
                    FilterIndex = 1,
                    RestoreDirectory = true,
                    OverwritePrompt = true
                };

                // Cancelling the dialog closes the window without changing Succeeded.
                if (saver.ShowDialog(this) != true)
                {
                    Close();
                    return;
                }

                filename = saver.FileName;
            }

            bool exportToSTL = false;

            // STL is chosen only by the file extension, matched without regard to case, and only
            // when not exporting points; any other extension produces DXF.
            if (!ExportPoints && filename.EndsWith(".STL", StringComparison.InvariantCultureIgnoreCase))
                exportToSTL = true;

            try
            {
                // The source projection is always the grid layer's UTM zone; piTo starts equal to
                // it, so any coordinate system type other than the two cases below exports in UTM
                // unchanged.
                var piUtm = LayerVariables.GetUTMProjectionInfo(ToExport.GridLayer.UtmZone, ToExport.GridLayer.UtmNS);
                var piTo = piUtm;

                switch (CoordinateParameters.CoordinateSystemType)
                {
                    case ScopedCoordinateSystemTypes.LatLon:
                        // EPSG 4326 is WGS 84 geographic latitude and longitude.
                        piTo = ProjectionInfo.FromEpsgCode(4326);
                        break;
                    case ScopedCoordinateSystemTypes.NamedSystem:
                        piTo = CoordinateParameters.SelectedProjection.Projection;
                        break;
                }

                // The points path writes one DXF point per grid cell plus markers and lines; the
                // else branch writes the simplified mesh.
                if (ExportPoints)
                {
                    Action exportProgress = () =>
                    {
                        BusyStatus.BusyIndicatorProgressValue = 90;
                        BusyStatus.BusyIndicatorText = "Saving to disk";
                    };

                    // Select is deferred, so reprojection runs whenever the sequence is
                    // enumerated: once by Any below, and again inside the background export.
                    var listOfPointsLatLon = SerializableGridLayerHelpers.ToRasterStore(ToExport.GridLayer, "Serialized Grid").RasterToUTMPoints()
                        .Select(utmPoint => utmPoint.Reproject(piUtm, piTo));

                    // The null-conditional check treats both a null sequence and an empty one as
                    // having no points.
                    if (listOfPointsLatLon?.Any() == true)
                    {
                        using(BusyStatus.Start("Exporting"))
                        {
                            // The grid's cell count is the denominator for progress, so points
                            // fill 0 to 80 percent; for example, point 250 of 1000 gives 20.
                            int totalCount = ToExport.GridLayer.Stats.Count;
                            Action export = () =>
                            {
                                var dxf = new DxfDocument();

                                dxf.Comments.AddRange(new List<string>
                                {
                                    "Created in SOLRORA Design.",
                                    "www.solrora.com",
                                    $"Projection: {piTo.Name}",
                                    $"Elevation Units: {piTo.Unit.Name}"
                                });

                                #region Points

                                int progress = 0;
                                int lastProgress = 0;
                                int pointIndex = 0;
                                // export points as DXF point entities
                                foreach (var utmPoint in listOfPointsLatLon)
                                {
                                    Point3D point = utmPoint.ToPoint3D();
                                    netDxf.Entities.Point point1 = new netDxf.Entities.Point(point.X, point.Y, point.Z);
                                    
                                    dxf.AddEntity(point1);

                                    progress = (int)(pointIndex * 80.0 / (double)totalCount);
                                    if (progress != lastProgress)
                                    {
                                        // The lambda runs on a worker thread, so BusyStatus is
                                        // updated through the dispatcher; Invoke is synchronous,
                                        // so the captured progress value is current when it is
                                        // applied.
                                        Dispatcher.Invoke(() => BusyStatus.BusyIndicatorProgressValue = progress);
                                        lastProgress = progress;
                                    }

                                    pointIndex++;
                                }
                                #endregion

                                #region Markers
                                // Markers and lines are reprojected with the same source and
                                // target as the points, so every entity in the file shares one
                                // coordinate system.
                                foreach(var entObj in DotSpatialHelpers.ToDXFMarkers(Markers.SelectMany(m => m.ExportMarkers()), piUtm, piTo))
                                {
                                    dxf.AddEntity(entObj);
                                }
                                #endregion

                                #region Lines
                                foreach(var entObj in DotSpatialHelpers.ToDXFLines(Lines.SelectMany(l => l.ExportAsLinework()), piUtm, piTo))
                                {
                                    dxf.AddEntity(entObj);
                                }
                                #endregion


                                // Progress is set to 90 with a saving message before the file is
                                // written, because Save reports no progress of its own.
                                Dispatcher.Invoke(exportProgress);
                                dxf.Save(filename);
                            };
                            // The document is built and saved off the UI thread; the await brings
                            // control back to the UI thread to open the result.
                            await Task.Run(export);

                            // Offers to open the exported file or its folder, using the window's
                            // logical parent as owner.
                            DialogBoxHelper.OpenExportedFileOrFolder(filename, this.GetLogicalParent<Window>());
                            Succeeded = true;
                        }
                    }
                    else
                    {
                        // Shown when the raster yields no points; nothing is written to disk.
                        MessageBox.Show(this, "Export to DXF has failed: No valid points could be found.", "Export to DXF", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        Succeeded = false;
                    }
                }
                else
                {
                    Action exportProgress2 = () =>
                    {
                        BusyStatus.BusyIndicatorProgressValue = 90;
                        BusyStatus.BusyIndicatorText = "Saving to disk";
                    };

                    // Stops any pending or running preview so it cannot replace SimplifiedMesh
                    // while the export is reading it.
                    SimplifyThrottle.Cancel();

                    var mesh = SimplifiedMesh;
                    // A null preview, because quality changed or the throttle never ran, is
                    // rebuilt here at the current quality without the error calculation.
                    if (mesh == null)
                    {
                        mesh = await simplifyTheMesh(_completeMesh, TriangulationQuality, false);
                    }

                    #region simple STL Export

                    if (exportToSTL)
                    {
                        // Normalizes the extension to lowercase ".stl" whatever case the user
                        // typed.
                        filename = System.IO.Path.ChangeExtension(filename, ".stl");
                        // Yes scales 1 m to 1 mm for the STL output; the answer is passed to the
                        // exporter as MillimeterScale.
                        var millimeterScale = CommonLib.HelperCode.MessageBoxHelper.Show("Congratulations on finding this hidden feature. Should we export at 1:1000 (1m ⇒ 1mm) scale to make it easier to work with?", "Choose export scale", MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes;
                        var closeSolid = CommonLib.HelperCode.MessageBoxHelper.Show("Should we close the surface to form a solid?", "Choose solid form", MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes;

                        // The STL exporter works from the raster store and TriangulationQuality,
                        // not from the simplified mesh above, and its return value becomes
                        // Succeeded.
                        Succeeded = new STL_Export()
                        {
                            TriangulationQuality = TriangulationQuality,
                            MillimeterScale = millimeterScale,
                            CloseSolid = closeSolid
                        }.Export(filename, new[] { SerializableGridLayerHelpers.ToRasterStore(ToExport.GridLayer, "Serialized Grid") },
                                Markers.SelectMany(m => m.ExportMarkers()),
                                Lines.SelectMany(l => l.ExportAsLinework()),
                                null,
                                null,
                                ToExport.GridLayer.UtmZone,
                                ToExport.GridLayer.UtmNS,
                                BusyStatus.ProgressChangedEventHandler,
                                BusyStatus.CancellationToken);

                        MessageBox.Show(this, $"{filename} created.", "Export to STL Succeeded", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }

                    #endregion

                    else
                    {
                        // Progress in this path runs 0 to 20 for vertices, jumps to 30, then 30 to
                        // 90 for triangles, and ends at 90 for saving.
                        using (BusyStatus.Start("Exporting..."))
                        {
                            Action export = () =>
                            {
                                var dxf = new DxfDocument();

                                dxf.Comments.AddRange(new List<string>
                                {
                                    "Created in SOLRORA Design.",
                                    "www.solrora.com",
                                    $"Projection: {piTo.Name}",
                                    $"Elevation Units: {piTo.Unit.Name}"
                                });

                                // Collects reprojected vertex positions in compact order so
                                // triangles can look them up by position.
                                var points = new List<Vector3>(mesh.VertexCount);

                                int progress = 0;
                                int lastProgress = 0;
                                int vertIndex = 0;
                                int numVerts = mesh.VertexCount;
                                // Maps vertex IDs, which can have gaps up to MaxVertexID, to
                                // positions in points; for example, IDs 0, 2 and 5 map to 0, 1 and
                                // 2.
                                int[] verts = new int[mesh.MaxVertexID];
                                // export points to list
                                foreach (int vid in mesh.VertexIndices())
                                {
                                    // Records the vertex's position in points before the counter
                                    // advances, so verts[vid] always matches the index of the
                                    // point added below.
                                    verts[vid] = vertIndex++;

                                    var point = mesh.GetVertex(vid);

                                    // Mesh vertices are relative to _meshOffset, so the offset is
                                    // added back to X and Y to restore UTM coordinates before
                                    // reprojecting; Z is used as stored.
                                    var reprojectedPoint = new CommonLib.HelperCode.XYZPoint(_meshOffset.X + point.x, _meshOffset.Y + point.y, point.z).Reproject(piUtm, piTo);

                                    points.Add(new Vector3(reprojectedPoint.X, reprojectedPoint.Y, reprojectedPoint.Z));

                                    // vertIndex has already advanced, so the last vertex reaches
                                    // exactly 20.
                                    progress = (int)(vertIndex * 20.0 / (double)numVerts);
                                    if (progress != lastProgress)
                                    {
                                        Dispatcher.Invoke(() => BusyStatus.BusyIndicatorProgressValue = progress);
                                        lastProgress = progress;
                                    }

                                }

                                #region Markers
                                // Markers and Lines are optional in this path; a null list adds no
                                // entities of that kind.
                                if(Markers != null)
                                {
                                    foreach (var entObj in DotSpatialHelpers.ToDXFMarkers(Markers.SelectMany(m => m.ExportMarkers()), piUtm, piTo))
                                    {
                                        dxf.AddEntity(entObj);
                                    }
                                }
                                #endregion

                                #region Lines

                                if (Lines != null)
                                {
                                    foreach (var entObj in DotSpatialHelpers.ToDXFLines(Lines.SelectMany(l => l.ExportAsLinework()), piUtm, piTo))
                                    {
                                        dxf.AddEntity(entObj);
                                    }
                                }

                                #endregion


                                // export triangles as 3D faces
                                int numTris = mesh.TriangleCount;
                                int triIndex = 0;
                                // Each triangle stores vertex IDs, not positions in points, so
                                // they are translated through verts.
                                foreach (var tri in mesh.Triangles())
                                {
                                    // Faces reuse the already reprojected vertices, so each vertex
                                    // is reprojected once however many triangles share it.
                                    var pa = points[verts[tri.a]];
                                    var pb = points[verts[tri.b]];
                                    var pc = points[verts[tri.c]];

                                    Face3d f = new Face3d(pa, pb, pc);
                                    
                                    dxf.AddEntity(f);

                                    // For example, triangle 500 of 1000 gives 30 + 30 = 60.
                                    progress = 30 + (int)(triIndex * 60.0 / (double)numTris);
                                    if (progress != lastProgress)
                                    {
                                        Dispatcher.Invoke(() => BusyStatus.BusyIndicatorProgressValue = progress);
                                        lastProgress = progress;
                                    }

                                    triIndex++;
                                }


                                // Runs synchronously on the UI thread so the saving status shows
                                // before the potentially slow write.
                                Dispatcher.Invoke(exportProgress2);
                                dxf.Save(filename);
                            };
                            await Task.Run(export);

                            DialogBoxHelper.OpenExportedFileOrFolder(filename, this.GetLogicalParent<Window>());
                            Succeeded = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in projection setup, simplification, building or saving ends here;
                // it is recorded through telemetry and reported to the user.
                CommonLib.Telemetry.TrackException(ex);
                MessageBox.Show(this, $"Export to DXF has failed: {ex.Message}", "Export to DXF", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                Succeeded = false;
            }

            // Reached after success, a reported failure or the no-points message, so the window
            // closes in every case except the earlier dialog cancel, which closes itself.
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Sets Succeeded to false explicitly, so a caller reading it after Cancel sees false.
            Succeeded = false;
            this.Close();
        }


    }
}
