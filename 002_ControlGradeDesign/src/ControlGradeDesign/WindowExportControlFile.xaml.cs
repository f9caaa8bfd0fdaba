/*
 * A WPF dialog that collects map layers into a list, sorts them into surfaces, marker layers and
 * linework layers, and writes them to one of several control-file formats chosen by the bound
 * model's FileType. Dropped layers go into the model's list, and the Export button asks for a
 * target path. It then passes the sorted layers to one format-specific routine. Each routine runs
 * the heavy work off the UI thread, through Task.Run or a BackgroundWorker, and reports its own
 * failures. On success, each routine except the .gps and .shp ones saves the model's cachable
 * values. Those routines, including .gps and .shp, also open the written file or its folder and
 * close the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlGradeDesign.HelperCode;
using CommonLib;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using g3;
using ImportExportLib;
using ImportExportLib.ReprojectionHelpers;
using MapLib;
using CommonWindows;
using Shapes;
using CommonLib.Models;

using Point = System.Windows.Point;

namespace ControlGradeDesign
{
    public partial class WindowExportControlFile : WindowBase
    {
        /// <summary>
        /// The parameterless form passes null, so the first read of _data builds a model from
        /// cached values instead.
        /// </summary>
        public WindowExportControlFile() : this(null)
        {
        }

        public WindowExportControlFile(ExportControlFileModel data)
        {
            // The XAML has to be loaded before DataContext is set so that bindings attach to the
            // supplied model.
            InitializeComponent();
            DataContext = data;
        }

        /// <summary>
        /// Every handler reads the model through this property, so it never sees a null model. If
        /// DataContext is missing or of another type, a fresh model is filled from the cache and
        /// stored back into DataContext. Later reads then return that same instance.
        /// </summary>
        private ExportControlFileModel _data
        {
            get
            {
                if (!(DataContext is ExportControlFileModel data))
                {
                    data = new ExportControlFileModel();
                    CacheUtil.PopulateFromCache(data);
                    DataContext = data;
                }

                return data;
            }
        }

        private void onRemoveSelected(object sender, RoutedEventArgs args)
        {
            // The selection is copied into a list before removal so that the model can change its
            // list without disturbing the ListBox's live SelectedItems collection.
            var selected = listboxList.SelectedItems.Cast<Wrapper>().ToList();
            _data.RemoveFromList(selected);
        }
        private void onClear(object sender, RoutedEventArgs args)
        {
            _data.ClearList();
        }
        private void onDragEnterList(object sender, DragEventArgs args)
        {
            // The drag is accepted only when the payload holds at least one elevation layer. The
            // drop handler, however, takes every LayerVariables in the payload.
            if (args.Data.GetAll<ElevationLayerVariables>().Any())
            {
                args.Effects = DragDropEffects.Move;
            }
            else
            {
                args.Effects = DragDropEffects.None;
            }
        }
        private void onDropInList(object sender, DragEventArgs args)
        {

            // Each dragged layer is offered to the model, and AddToList reports whether it was
            // taken. The OR keeps a single flag that becomes true if any one of them was accepted.
            var items = args.Data.GetAll<LayerVariables>().ToList();
            var added = false;
            foreach (var item in items)
            {
                var wasAdded = _data.AddToList(item);
                added |= wasAdded;
            }
            // A beep is the only feedback when none of the dropped layers was accepted.
            if (!added)
            {
                Beeper.Beep();
            }
        }

        /// <summary>
        /// Builds a SaveFileDialog filter, which is a string of label|pattern pairs. The format's
        /// own pair comes first, so FilterIndex 1 selects it, and an "All files" pair is always
        /// appended. TCI and any unlisted file type share the TCI filter.
        /// </summary>
        internal static string getExportFileFilter(ExportFileType exporting)
        {
            const string AllFilesFilter = "|All files (*.*)|*.*";
            switch (exporting)
            {
                case ExportFileType.DotGPS:
                    return "Field Level II files (*.gps)|*.gps" + AllFilesFilter;
                case ExportFileType.SHP:
                    return "SBG SmartProfiler files (*.shp)|*.shp" + AllFilesFilter;
                case ExportFileType.CSV:
                    return "Generic CSV files (*.csv)|*.csv" + AllFilesFilter;
                case ExportFileType.Ezigrade:
                    return "Ezigrade files (*.ezigrade)|*.ezigrade" + AllFilesFilter;
                case ExportFileType.Dxf3dFaces:
                    return DXF_3DFaces_Export.DefaultFileDialogFilter + AllFilesFilter;
                case ExportFileType.FieldLevelXML:
                    return FieldLevelXML_Export.DefaultFileDialogFilter + AllFilesFilter;
                case ExportFileType.TCI:
                default:
                    return TCI_Export.DefaultFileDialogFilter + AllFilesFilter;
            }
        }

        private void onExport(object sender, RoutedEventArgs args)
        {
           
            // Exporting stops here unless the export permission is Granted, so none of the format
            // routines run without it.
            if (ctrlGradeDesign.Instance.Permissions.CanExport != Permission.Granted)
            {
                MessageBoxHelper.Show("You can't save data in demo mode.");
                return;
            }

            // A working copy of the list is used so that layers can be removed from it as they are
            // classified, while _data.List itself stays untouched for the overlay lookup below.
            var selectedLayers = _data.List.ToList();
            ControlLayerManagement.Models.ElevationLayerVariables originalSurface;
            ControlLayerManagement.Models.ElevationLayerVariables designSurface;
            ControlLayerManagement.Models.ElevationLayerVariables differenceSurface;

            // Picks out the original, design and difference surfaces from the selection. Any of
            // them may come back null. Removing a null match with FirstOrDefault is a no-op, so
            // absent surfaces cost nothing.
            ExportControlFileModel.GetSurfaces(selectedLayers.Select(l => l.Item), out originalSurface, out designSurface, out differenceSurface);

            selectedLayers.Remove(selectedLayers.FirstOrDefault(l => l.Item == originalSurface));
            selectedLayers.Remove(selectedLayers.FirstOrDefault(l => l.Item == designSurface));
            selectedLayers.Remove(selectedLayers.FirstOrDefault(l => l.Item == differenceSurface));

            // Linework layers are kept both as wrappers and as interfaces. TCI export takes the
            // wrappers because it reads each wrapper's IsDrain flag. The other formats take the
            // interfaces.
            var exportLineLayers = selectedLayers.Where(l => l.Item is IExportToLineworkWithUtmInfo).ToList();
            var exportLines = exportLineLayers.Select(l => l.Item as IExportToLineworkWithUtmInfo);
            foreach (var lineLayer in exportLineLayers)
            {
                selectedLayers.Remove(lineLayer);
            }
            var exportPoints = selectedLayers.Where(l => l.Item is IExportAsMarkers).ToList();
            var exportedPoints = exportPoints.Select(l => l.Item as IExportAsMarkers).ToList();
            foreach (var point in exportPoints)
            {
                selectedLayers.Remove(point);
            }

            // Whatever is still in the working list is neither a surface, linework nor markers, so
            // its names are listed. Export then goes on with the rest.
            if (selectedLayers.Any())
            {
                MessageBox.Show(this.Owner, "We aren't able to export all of the selected data. We will continue to export what we can."
                    + "\nNon-removed items are:" + string.Join(",", selectedLayers.Select(l => ((ScriptableActions.IdHandler)l.Item).Name)));
            }

            // DataContext is a model by now because _data has already been read above.
            var filename = Path.GetFileNameWithoutExtension((DataContext as ExportControlFileModel).ProjVars.Filename);
            // The fallback file name comes from the first layer in the full list that is a
            // polyline overlay and has at least one value. Empty polylines are skipped.
            var overlay = _data.List.FirstOrDefault(L =>
            {
                if (!(L.Item is PolylineOverlay polyLine))
                {
                    return false;
                }

                return polyLine.Values?.Any() ?? false;
            })?.Item as PolylineOverlay;
            // Default-name priority: FieldLevel XML always suggests "FieldLevel.xml". Otherwise
            // the design surface's display name is used, then the polyline overlay's name, and
            // finally the project file name without its extension. The display names are passed
            // through MakeValidFileName.
            if (_data.FileType == ExportFileType.FieldLevelXML)
            {
                filename = "FieldLevel.xml";
            }
            else if (!string.IsNullOrEmpty(designSurface?.DisplayName))
            {
                filename = FileHelpers.MakeValidFileName(designSurface.DisplayName);
            }
            else if (!string.IsNullOrWhiteSpace(overlay?.DisplayName))
            {
                filename = FileHelpers.MakeValidFileName(overlay.DisplayName);
            }

            var fileDialog = new SaveFileDialog
            {
                FileName = filename,
                Filter = getExportFileFilter(_data.FileType),
                AddExtension = true,
                FilterIndex = 1,
                RestoreDirectory = true,
                OverwritePrompt = true
            };

            // ShowDialog returns a nullable bool, so the comparison with true treats both Cancel
            // and null as "do nothing".
            if (fileDialog.ShowDialog(this) == true)
            {
                filename = fileDialog.FileName;
                // The format routines are started without awaiting their Tasks. Each one catches
                // and shows its own errors and closes the dialog itself when it succeeds.
                switch (_data.FileType)
                {
                    case ExportFileType.DotGPS:
                        exportDotGpsAsync(
                            filename,
                            originalSurface,
                            designSurface,
                            differenceSurface,
                            exportedPoints,
                            exportLines
                            );
                        break;
                    case ExportFileType.SHP:
                        exportSmartProfilerAsync(
                            filename,
                            originalSurface,
                            designSurface,
                            differenceSurface,
                            exportedPoints,
                            exportLines
                            );
                        break;
                    case ExportFileType.CSV:
                        exportCsvInBackground(
                            filename,
                            originalSurface,
                            designSurface,
                            differenceSurface,
                            exportedPoints,
                            exportLines
                            );
                        break;
                    case ExportFileType.Dxf3dFaces:
                        exportDxfAsync(
                            filename,
                            originalSurface,
                            designSurface,
                            differenceSurface,
                            exportedPoints,
                            exportLines
                            );
                        break;
                    case ExportFileType.Ezigrade:
                        exportEzigradeAsync(
                            filename,
                            originalSurface,
                            designSurface,
                            differenceSurface,
                            exportedPoints,
                            exportLines);
                        break;
                    case ExportFileType.FieldLevelXML:
                        exportFieldLevelXML(exportLines, exportedPoints, filename);
                        break;
                    // TCI is the default branch, so any file type not listed above is written as
                    // TCI. It is also the only branch that receives the linework wrappers rather
                    // than the interfaces.
                    default:
                        exportTciAsync(filename,
                            originalSurface,
                            designSurface,
                            differenceSurface,
                            exportedPoints,
                            exportLineLayers);
                        break;
                }
            }
        }



        internal async Task exportFieldLevelXML(IEnumerable<IExportToLineworkWithUtmInfo> lineworkLayers, List<IExportAsMarkers> exportedPoints, string filename)
        {
            // A null interval tells the exporter not to interpolate along lines. Otherwise the
            // model's spacing in metres is passed on.
            double? interpolateMeters;
            if (_data.InterpolateLines)
            {
                interpolateMeters = _data.InterpolationMeters;
            }
            else
            {
                interpolateMeters = null;
            }
            var success = false;
            try
            {
                // The export runs on a thread pool thread. Exceptions it throws come back at this
                // await and are reported, and the window stays open.
                await Task.Run(() =>
                {
                    success = exportFieldLevelXMLInner(lineworkLayers, exportedPoints, filename, interpolateMeters);
                });
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                MessageBox.Show(Owner, "Export to FieldLevel XML has failed: " + e.Message, "FieldLevel XML Export", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A false result, with no exception, gets a generic failure message and also leaves
            // the window open.
            if (success)
            {
                CacheUtil.SaveCachableValues(_data);
                DialogBoxHelper.OpenExportedFileOrFolder(filename, this.GetLogicalParent<Window>());
                Close();
            }
            else
            {
                MessageBox.Show(Owner, "Export to FieldLevel XML has failed.", "FieldLevel XML Export", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        internal static bool exportFieldLevelXMLInner(IEnumerable<IExportToLineworkWithUtmInfo> lineworkLayers, List<IExportAsMarkers> exportedPoints, string filename, double? interpolateMeters = null)
        {
            // Returns false only when both collections are non-null and empty. If just one of them
            // is empty, the export goes ahead with the other.
            if (lineworkLayers != null && !lineworkLayers.Any()
                && exportedPoints != null && !exportedPoints.Any())
            {
                return false;
            }

            // The UTM zone and hemisphere come from the first linework layer. When there is no
            // linework, they come from the first marker layer, which is cast to IHasUtmZoneUtmNs.
            var zone = lineworkLayers.FirstOrDefault()?.UtmZone ?? ((IHasUtmZoneUtmNs)exportedPoints.First()).UtmZone;
            var ns = lineworkLayers.FirstOrDefault()?.UtmNs ?? ((IHasUtmZoneUtmNs)exportedPoints.First()).UtmNs;
            var exportHandler = new FieldLevelXML_Export();
            exportHandler.InterpolateMeters = interpolateMeters;
            // No surfaces are written to FieldLevel XML. The surface arguments are null, and only
            // markers and linework are flattened and passed on.
            return exportHandler.Export(filename, null, exportedPoints.SelectMany(m => m.ExportMarkers()), lineworkLayers.SelectMany(l => l.ExportAsLinework()), null, null, zone, ns);
        }
        /// <summary>
        /// Needs an original and a design surface. Their grids are normalized onto one lattice before
        /// being turned into rasters. The user picks a projection and then mesh options. Cancelling
        /// either dialog returns early and leaves the window open.
        /// </summary>
        private async Task exportEzigradeAsync(string filename, ElevationLayerVariables originalSurface, ElevationLayerVariables designSurface, ElevationLayerVariables differenceSurface, List<IExportAsMarkers> exportedPoints, IEnumerable<IExportToLineworkWithUtmInfo> lineworkLayers)
        {
            try
            {
                // The busy status is held for the whole export and is released when the using
                // block ends, including on the early returns after a cancelled dialog.
                using (_data.BusyStatus.Start("Exporting .ezigrade"))
                {
                    var projSelectWindow = new WindowSelectProjection
                    {
                        Owner = this
                    };
                    // The projection dialog opens preset to the original surface's UTM zone and
                    // hemisphere, so an original surface is required here.
                    projSelectWindow.Data.SetProjectionToUtm(originalSurface.GridLayer.UtmZone,
                        originalSurface.GridLayer.UtmNS);
                    projSelectWindow.ShowDialog();
                    if (projSelectWindow.IsCancelled)
                    {
                        return;
                    }

                    projSelectWindow.GetSelectedProjectionInfo();

                    (var originalGrid, var designGrid, _) = ExportControlFileModel.NormalizeElevationGrids(originalSurface?.GridLayer, designSurface.GridLayer,
                        differenceSurface?.GridLayer);
                    // Both grids are serialized onto the lattice that NormalizeElevationGrids
                    // produced, so cells at the same index line up in the union below.
                    var designStore = designGrid.ToRasterStore("Serialized Grid");
                    var originalStore = originalGrid.ToRasterStore("Serialized Grid");
                    // The union raster gives the mesh options window one surface that covers both
                    // footprints. Where both grids have data, it holds their sum. Where only one
                    // has data, that value is doubled so the scale stays the same. For example,
                    // design 10 and existing 12 give 22, while existing 12 alone gives 24. Where
                    // neither has data, the result is the null value.
                    var rasterStore = RasterMorphs.UnionRasters(designStore, originalStore, (zDesign, nullValue1, zElevation, nullValue2) =>
                    {
                        if (zDesign == nullValue1 && zElevation == nullValue2)
                        {
                            return nullValue2;
                        }

                        if (zDesign == nullValue1)
                        {
                            return 2 * zElevation;
                        }

                        if (zElevation == nullValue2)
                        {
                            return 2 * zDesign;
                        }

                        return zDesign + zElevation;
                    });
                    var optionsWindow = new WindowExportEzigradeOptions
                    {
                        Owner = this,
                        SurfaceToSimplify = rasterStore
                    };
                    optionsWindow.ShowDialog();
                    if (optionsWindow.IsCancelled)
                    {
                        return;
                    }

                    var offset = optionsWindow.MeshOffset;
                    // The simplified mesh is copied, and its vertex heights are then resampled
                    // from the design raster, shifted by the options window's offset.
                    var designMesh = new DMesh3(optionsWindow.SimplifiedMesh, true, false, false, false);
                    designMesh = MeshHelpers.SetMeshElevationsFrom(designMesh, offset, designStore.GetElevation,
                        _data.BusyStatus.ProgressChangedEventHandler, _data.BusyStatus.CancellationToken);
                    // The elevation mesh is a copy of the design mesh, so both share the same
                    // triangles and differ only in the heights sampled from the original raster.
                    var elevMesh = new DMesh3(designMesh, false, false, false, false);
                    elevMesh = MeshHelpers.SetMeshElevationsFrom(elevMesh, offset, originalStore.GetElevation,
                        _data.BusyStatus.ProgressChangedEventHandler, _data.BusyStatus.CancellationToken);
                    // Only the file writing goes to the thread pool. The mesh resampling above
                    // runs on the calling thread, with progress and cancellation routed through
                    // BusyStatus.
                    await Task.Run(() => ExportControlFileModel.SaveEzigrade(filename, elevMesh, designMesh, offset, exportedPoints, lineworkLayers));
                }
                CacheUtil.SaveCachableValues(_data);
                DialogBoxHelper.OpenExportedFileOrFolder(filename, this.GetLogicalParent<Window>());
            }
            catch (ExportControlFileException exception)
            {
                // After this message, control falls through to Close() below, so an
                // ExportControlFileException still closes the dialog. A general exception returns
                // instead and keeps the dialog open.
                MessageBox.Show(Owner, exception.Message, exception.MessageSummary);
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                MessageBox.Show("Export to Ezigrade has failed: " + e.Message, "Ezigrade Export", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            Close();
        }
        /// <summary>
        /// Scans every exported marker for one whose trimmed label is "MB", and the last match
        /// wins. If none is found, the user is warned. When the user declines, the result is a
        /// label whose position is double.MaxValue in X and Y, which callers treat as "abort". When
        /// the user continues, a fresh PointLabel is returned with its default position.
        /// </summary>
        internal static MapLib.PointLabel checkForMasterBench(IEnumerable<MapLib.IExportAsMarkers> exportedMarkerLayer)
        {
            var exportedMb = false;
            var mbPoint = new PointLabel();
            foreach (var exportedMarker in exportedMarkerLayer)
            {
                foreach (var marker in exportedMarker.ExportMarkers())
                {
                    if (marker.Label.Trim() == "MB")
                    {
                        mbPoint = marker;
                        exportedMb = true;
                    }
                }
            }

            if (!exportedMb && MessageBoxHelper.Show(
                    "You have not added a MasterBench (MB) to this output. This is not normally a good thing. You can add one simply by creating a point labeled 'MB' as a guide layer, and then dragging it into the control file layers list." +
                    Environment.NewLine + Environment.NewLine + "Continue anyway?", "Hang on...",
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                mbPoint = new PointLabel
                {
                    Position = new XYZPoint(double.MaxValue, double.MaxValue)
                };
            }

            return mbPoint;
        }

        /// <summary>
        /// Exports a Trimble .gps file. The master bench has to pass the checks before the options
        /// dialog opens. The grid work and the file writing then run on a BackgroundWorker, and the
        /// dialog closes after success.
        /// </summary>
        private void exportDotGpsAsync(string filename, ElevationLayerVariables originalSurface,
            ElevationLayerVariables designSurface, ElevationLayerVariables differenceSurface,
            IEnumerable<MapLib.IExportAsMarkers> iExportMarkers, IEnumerable<IExportToLineworkWithUtmInfo> iExportAsLineworks)
        {
            // A design surface alone is not enough. The check requires an original surface or a
            // difference surface.
            if (originalSurface == null && differenceSurface == null)
            {
                MessageBox.Show(Owner, "To export successfully you must have a design surface plus either an original surface or a cut/fill surface.");
                return;
            }

            // The reference surface supplies the master-bench fallback position and the UTM zone
            // used for the options dialog. The original surface is preferred, with the design
            // surface as the fallback.
            var referenceSurface = originalSurface ?? designSurface;
            var mbPoint = checkForMasterBench(iExportMarkers);
            // A null position means no MB marker was found and the user chose to continue. The MB
            // is then placed at the centre of the reference grid's envelope. Its height comes from
            // the nearest grid value, and it is left unset if that cell is the grid's null value.
            if (mbPoint.Position == null)
            {
                mbPoint.Position = new XYZPoint();
                if (referenceSurface != null)
                {
                    var origin = referenceSurface.GridLayer.Envelope.GetCenter();
                    mbPoint.Position.X = origin.X;
                    mbPoint.Position.Y = origin.Y;
                    var originGrid = referenceSurface.GridLayer;
                    var gridOriginValue = RasterMorphs.GetRasterValueClosestQuad(originGrid.Grid, originGrid.Envelope, originGrid.NullValue, origin.X, origin.Y);
                    if (gridOriginValue != originGrid.NullValue)
                    {
                        mbPoint.Position.Z = gridOriginValue;
                    }
                }
            }

            var mbPosition = mbPoint.Position;
            // This is the sentinel from checkForMasterBench for a user who declined to continue
            // without an MB, so nothing is exported.
            if (mbPosition.X == double.MaxValue || mbPosition.Y == double.MaxValue)
            {
                return;
            }

            // The limits start at the opposite extremes so that the first surface's statistics
            // always replace them. A null surface or grid is skipped.
            var minElevation = double.MaxValue;
            var maxElevation = double.MinValue;

            void getExtremes(ElevationLayerVariables surface)
            {
                var grid = surface?.GridLayer;
                if (grid == null)
                {
                    return;
                }

                minElevation = Math.Min(minElevation, grid.Stats.Minimum);
                maxElevation = Math.Max(maxElevation, grid.Stats.Maximum);
            }

            getExtremes(originalSurface);
            getExtremes(designSurface);
            // A zero or missing MB height is flagged. The height is also flagged when it is more
            // than 80 above the lowest surface elevation or more than 80 below the highest. For
            // example, with elevations from 100 to 150, a height of 185 is flagged because it is
            // above 180.
            var problemMBZ = (!mbPosition.HasZ || mbPosition.Z == 0);
            var problemVerticalDatum = mbPosition.HasZ
                                       && (mbPosition.Z > minElevation + 80
                                       || mbPosition.Z < maxElevation - 80);
            if (problemMBZ || problemVerticalDatum)
            {
                var message =
                    "A Trimble .gps file does oddball things if the MB height does not have an actual elevation in it. Yours is set to 0.";
                if (problemVerticalDatum)
                {
                    // The reported distance is the larger of the gaps to the lowest and the
                    // highest elevation. It is formatted in the user's length unit with two
                    // decimals.
                    var maxDiff = Math.Max(mbPosition.Z - minElevation,
                        maxElevation - mbPosition.Z);
                    message =
                        "A Trimble .gps file does oddball things if the MB height is far from your elevations. Yours is set to " +
                        CommonLib.HelperCode.LengthConverter.MetersTo(mbPosition.Z, 2, useShortName: true, includeSpaceBeforeShortName: true) +
                        " which is " +
                        CommonLib.HelperCode.LengthConverter.MetersTo(maxDiff, 2, useShortName: true, includeSpaceBeforeShortName: true) +
                        " from some elevation points.";
                }

                // The default button is No, so pressing Enter in this warning cancels the export.
                var result = MessageBox.Show(Owner, message + "\nAre you sure you want to do this?",
                    "Here be dragons",
                    MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);
                if (result == MessageBoxResult.No)
                {
                    return;
                }
            }

            // The MB is converted to latitude and longitude using the reference surface's UTM zone
            // and hemisphere before it is handed to the options dialog.
            var wExportWindowExportDotGpsOptions = new WindowExportDotGpsOptions(originalSurface, designSurface, differenceSurface,
                mbPoint.ToLatLonXYZ(referenceSurface.GridLayer.UtmZone, referenceSurface.GridLayer.UtmNS))
            {
                Owner = this
            };
            Telemetry.Obsolete_TrackFeature("Export Control File", "Export", ".gps");
            wExportWindowExportDotGpsOptions.ShowDialog();
            if (wExportWindowExportDotGpsOptions.IsCancelled)
            {
                return;
            }

            var designGrid = wExportWindowExportDotGpsOptions.DesignGrid;
            var cutFillGrid = wExportWindowExportDotGpsOptions.CutFillGrid;
            var rowDirectionDegrees = wExportWindowExportDotGpsOptions.RowDirectionDegrees;
            // Only the FLII variant is allowed to exceed the format's maximum storage size.
            var canExceedMaxStorageSize = wExportWindowExportDotGpsOptions.FieldLevelIIType == FieldLevelIITypes.FLII;
            Exception closureException = null;
            // The busy status is started here and is finished only in RunWorkerCompleted, because
            // the work outlives this method.
            _data.BusyStatus.Start("Exporting .gps", false, null, 0, canCancel: true);
            var bw = new BackgroundWorker();
            // Exceptions are kept in a captured variable rather than left to the worker. The
            // completion handler, which a BackgroundWorker started from the UI thread runs back on
            // that thread, reads this variable to decide between reporting an error and finishing.
            bw.DoWork += delegate
            {
                try
                {
                    var regionPolylines = new List<List<Point>>();
                    foreach (var lineworkLayer in iExportAsLineworks)
                    {
                        // AB lines are written as a larger master marker at point A with size 2, a
                        // smaller one at B with size 1.5, and then every line the overlay
                        // generates. Other linework layers contribute their paths, flattened to
                        // 2D.
                        if (lineworkLayer is ABLinesOverlay abLines)
                        {
                            regionPolylines.Add(ControlOverlays.Models.ABLinesOverlay.GetMasterPoint(abLines.PointAUtm, 2));
                            regionPolylines.Add(ControlOverlays.Models.ABLinesOverlay.GetMasterPoint(abLines.PointBUtm, 1.5));
                            foreach (var line in abLines.GetLines())
                            {
                                regionPolylines.Add(line.ToList());
                            }
                            continue;
                        }
                        regionPolylines.AddRange(lineworkLayer.ExportAsLinework().Select(linework => linework.Path.To2dPoints().ToList()));
                    }
                    var includedMarkers = false;
                    var benchmarks = new List<PointLabel>();
                    foreach (var marker in iExportMarkers.SelectMany(m => m.ExportMarkers()))
                    {
                        // Markers labelled "MB" whose height, rounded to two decimals, differs
                        // from the master bench's are kept as extra benchmarks. A marker at the
                        // master bench's own height is not written a second time.
                        if (marker.Label.Trim().Equals("MB") && Math.Round(marker.Position.Z, 2) != Math.Round(mbPosition.Z, 2))
                        {
                            if (includedMarkers && marker.Tag is PointTypes pointType)
                            {
                                var p2D = marker.Position.ToPoint();

                                List<Point> markerGeometry;
                                // Each point type maps to a small outline centred on the marker.
                                // The left-triangle and up-triangle types add two crossing
                                // segments, one added here and one below, to draw an X or a plus.
                                switch (pointType)
                                {
                                    case PointTypes.DownRightTriangle:
                                    case PointTypes.DownTriangle:
                                    case PointTypes.RightTriangle:
                                        markerGeometry = GetTriangle(p2D, 2.0);
                                        break;
                                    case PointTypes.Circle:
                                        markerGeometry = GetStar(p2D, 2.0);
                                        break;
                                    case PointTypes.Diamond:
                                        markerGeometry = GetDiamond(p2D, 1.5);
                                        break;
                                    case PointTypes.Square:
                                        markerGeometry = GetTriangle(p2D, 2.0);
                                        break;
                                    case PointTypes.LeftTriangle:
                                        regionPolylines.Add(GetLeftTriangle(p2D, true, 2.0));
                                        markerGeometry = GetLeftTriangle(p2D, false, 2.0);
                                        break;
                                    case PointTypes.UpTriangle:
                                        regionPolylines.Add(GetUpTriangle(p2D, true, 2.0));
                                        markerGeometry = GetUpTriangle(p2D, false, 2.0);
                                        break;
                                    default:
                                        markerGeometry = GetTriangle(p2D, 2.0);
                                        break;
                                }
                                regionPolylines.Add(markerGeometry);
                            }
                            else
                            {
                                benchmarks.Add(marker);
                            }
                        }
                    }
                    exportAsTrimbleDotGpsFile(filename, designGrid, cutFillGrid, mbPoint, regionPolylines, benchmarks, rowDirectionDegrees: 0,
                        canExceedMaxStorageSize);
                }
                catch (ExportControlFileException error)
                {
                    closureException = error;
                }
                catch (Exception error)
                {
                    Telemetry.TrackException(error);
                    closureException = error;
                }
            };

            bw.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
            {
                // FinishAndResetCancelled runs before the error check, so the busy indicator
                // clears whether the export succeeded, failed or was rejected.
                _data.BusyStatus.FinishAndResetCancelled();
                if (closureException != null)
                {
                    var messageTitle = "Trimble Field Level II Export";
                    // An ExportControlFileException supplies its own summary as the message title.
                    // Every other exception keeps the generic title.
                    if (closureException is ExportControlFileException errorWithTitle)
                    {
                        messageTitle = errorWithTitle.MessageSummary;
                    }

                    MessageBox.Show(Owner, "Export to Trimble Field Level II file has failed: " + closureException.Message, messageTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                DialogBoxHelper.OpenExportedFileOrFolder(filename, this.GetLogicalParent<Window>());
                CacheUtil.SaveCachableValues(_data);
                Close();
            };
            bw.RunWorkerAsync();
        }

        private void exportDxfAsync(string filename, ElevationLayerVariables originalSurface, ElevationLayerVariables designSurface, ElevationLayerVariables differenceSurface, IEnumerable<IExportAsMarkers> iExportAsMasters, IEnumerable<IExportToLineworkWithUtmInfo> iExportAsLineworks)
        {
            // DXF carries only the design surface, so a warning is shown if the other surfaces
            // were selected. The export continues after the warning.
            if (originalSurface != null || differenceSurface != null)
            {
                MessageBox.Show(this, "Warning: Exporting a DXF control file will only contain the design surface.", "Export Control File", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            if (designSurface == null)
            {
                MessageBox.Show(Owner, "To export successfully you must have a design surface.");
                return;
            }
            
            Telemetry.Obsolete_TrackFeature("Export Control File", "Export", "DXF", "Window", new[] { "Issue", "Export *.dxf just has design surface.", });

            var exportWindow = new Windows.WindowExportDxf
            {
                Owner = this,
                ToExport = designSurface,
                Markers = iExportAsMasters.ToList(),
                Lines = iExportAsLineworks.ToList(),
            };
            // The DXF window is preset to WGS84 coordinates and the chosen file name. It then does
            // the writing itself and reports the outcome through Succeeded.
            exportWindow.CoordinateParameters.SetProjectionToWgs84();
            exportWindow.PresetFileName(filename)
                .ShowDialog();
            if (exportWindow.Succeeded)
            {
                CacheUtil.SaveCachableValues(_data);
                DialogBoxHelper.OpenExportedFileOrFolder(filename, this.GetLogicalParent<Window>());
                Close();
            }
        }

        private async Task exportTciAsync(string filename,
            ElevationLayerVariables originalSurface, ElevationLayerVariables designSurface,
            ElevationLayerVariables differenceSurface, IEnumerable<MapLib.IExportAsMarkers> exportedPoints, IEnumerable<Wrapper> exportedLinework)
        {
            try
            {
                // The busy status is held across the awaited export and the file-open call, and is
                // released before the cached values are saved.
                using (_data.BusyStatus.Start("Exporting .tci"))
                {
                    await Task.Run(() =>
                        {
                            var linesToWrite = new List<LineworkPath>();
                            var drainLinesToWrite = new List<LineworkPath>();
                            // A null linework list counts as empty. Each wrapper's IsDrain flag
                            // sends its paths to the drain list or the ordinary list, which TCI
                            // writes separately.
                            foreach (var layer in exportedLinework ?? Enumerable.Empty<Wrapper>())
                            {
                                foreach (var linework in ((layer.Item as IExportToLineworkWithUtmInfo)).ExportAsLinework())
                                {
                                    if (layer.IsDrain)
                                    {
                                        drainLinesToWrite.Add(linework);
                                    }
                                    else
                                    {
                                        linesToWrite.Add(linework);
                                    }
                                }
                            }
                            (var elevationGrid, var designGrid, var cutFillGrid) = ExportControlFileModel.NormalizeElevationGrids(originalSurface?.GridLayer, designSurface?.GridLayer, differenceSurface?.GridLayer);
                            var export = new TCI_Export();
                            // The three grids are written in a fixed order: elevation, design,
                            // then cut/fill, each with its own surface type. A false return is
                            // turned into an ExportControlFileException carrying the exporter's
                            // error text, or a generic text when that is empty.
                            if (!export.Export(filename, new[] { elevationGrid.ToRasterStore("Elevation", type: SurfaceLayerTypesV2.SurfaceRaw), designGrid.ToRasterStore("Design", type: SurfaceLayerTypesV2.Design), cutFillGrid.ToRasterStore("Cut/Fill", type: SurfaceLayerTypesV2.CutFill) }, exportedPoints.SelectMany(e => e.ExportMarkers()), linesToWrite, drainLinesToWrite))
                            {
                                if (!string.IsNullOrEmpty(export.Error))
                                {
                                    throw new ExportControlFileException(export.Error, "Error exporting");
                                }

                                throw new ExportControlFileException("An unknown error occurred when exporting", "Error exporting");
                            }
                        });
                    DialogBoxHelper.OpenExportedFileOrFolder(filename, this.GetLogicalParent<Window>());
                }

                CacheUtil.SaveCachableValues(_data);
                Close();
            }
            catch (ExportControlFileException tciError)
            {
                // The exception's summary becomes the title, and the window stays open so the user
                // can retry.
                MessageBoxHelper.Show(tciError.Message, tciError.MessageSummary);
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                MessageBox.Show("Export to TCI has failed: " + e.Message, "TCI Export", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void exportSmartProfilerAsync(string filename, ElevationLayerVariables originalSurface,
            ElevationLayerVariables designSurface, ElevationLayerVariables differenceSurface, IEnumerable<IExportAsMarkers> exportedPoints,
            IEnumerable<IExportToLineworkWithUtmInfo> geometryLayers)
        {
            Exception exception = null;
            _data.BusyStatus.Start("Exporting .shp", false, null, 0, canCancel: true);
            var bw = new BackgroundWorker();
            bw.DoWork += delegate
            {
                try
                {
                    
                    // SmartProfiler output holds surfaces only. Selected points or linework make
                    // the export stop with an OperationCanceledException, which the completion
                    // handler shows as a failure.
                    if (exportedPoints?.Any() == true)
                    {
                        exception = new OperationCanceledException(
                            "The SBG SmartProfiler format does not currently support points.");
                        return;
                    }

                    if (geometryLayers?.Any() == true)
                    {
                        exception = new OperationCanceledException(
                            "The SBG SmartProfiler format does not currently support linework.");
                        return;
                    }

                    // The original and difference grids are optional and are cast to
                    // SerializableGridLayer only when present. The design surface is required,
                    // because its zone, hemisphere and grid are read without a null check.
                    var originalGrid = originalSurface != null ? (SerializableGridLayer)originalSurface.GridLayer : null;
                    var difference = differenceSurface != null ? (SerializableGridLayer)differenceSurface.GridLayer : null;
                    ExportControlFileModel.SaveSmartProfiler(filename, designSurface.GridLayer.UtmZone,
                        designSurface.GridLayer.UtmNS, originalGrid, designSurface.GridLayer,
                        difference);
                }
                catch (ExportControlFileException error)
                {
                    exception = error;
                }
                catch (Exception error)
                {
                    Telemetry.TrackException(error);
                    exception = error;
                }
            };
            bw.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
            {
                _data.BusyStatus.FinishAndResetCancelled();
                if (exception != null)
                {
                    var messageTitle = "SmartProfiler Export";
                    if (exception is ExportControlFileException errorWithTitle)
                    {
                        messageTitle = errorWithTitle.MessageSummary;
                    }

                    MessageBox.Show(Owner, "Export to SBG SmartProfiler has failed: " + exception.Message, messageTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                DialogBoxHelper.OpenExportedFileOrFolder(filename, this.GetLogicalParent<Window>());
                CacheUtil.SaveCachableValues(_data);
                Close();
            };
            bw.RunWorkerAsync();
        }

        private void exportCsvInBackground(string filename, ElevationLayerVariables originalSurface,
            ElevationLayerVariables designSurface, ElevationLayerVariables differenceSurface, IEnumerable<IExportAsMarkers> exportedPoints,
            IEnumerable<IExportToLineworkWithUtmInfo> geometryLayers)
        {
            Exception exception = null;
            _data.BusyStatus.Start("Exporting .csv", false, null, 0 ,canCancel: true );
            var bw = new BackgroundWorker();
            bw.DoWork += delegate
            {
                try
                {

                    // The CSV writer, like SmartProfiler, takes only grids. Points or linework
                    // stop the export with a reported failure instead of being left out silently.
                    if (exportedPoints?.Any() == true)
                    {
                        exception = new OperationCanceledException(
                            "The CSV format does not currently support points.");
                        return;
                    }

                    if (geometryLayers?.Any() == true)
                    {
                        exception = new OperationCanceledException(
                            "The CSV format does not currently support linework.");
                        return;
                    }

                    // As with SmartProfiler, only the design surface is mandatory. The original
                    // and difference grids are passed through as null when they are absent.
                    var originalGrid = originalSurface != null ? (SerializableGridLayer)originalSurface.GridLayer : null;
                    var difference = differenceSurface != null ? (SerializableGridLayer)differenceSurface.GridLayer : null;
                    ExportControlFileModel.SaveCsv(filename, designSurface.GridLayer.UtmZone,
                        designSurface.GridLayer.UtmNS, originalGrid, designSurface.GridLayer,
                        difference);
                }
                catch (ExportControlFileException error)
                {
                    exception = error;
                }
                catch (Exception error)
                {
                    Telemetry.TrackException(error);
                    exception = error;
                }
            };
            bw.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
            {
                _data.BusyStatus.FinishAndResetCancelled();
                if (exception != null)
                {
                    var messageTitle = "CSV Export";
                    if (exception is ExportControlFileException errorWithTitle)
                    {
                        messageTitle = errorWithTitle.MessageSummary;
                    }

                    MessageBox.Show(Owner, "Export to CSV has failed: " + exception.Message, messageTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                DialogBoxHelper.OpenExportedFileOrFolder(filename, this.GetLogicalParent<Window>());
                CacheUtil.SaveCachableValues(_data);
                Close();
            };
            bw.RunWorkerAsync();
        }

        private void exportAsTrimbleDotGpsFile(string filename, MapLib.SerializableGridLayer designGrid, MapLib.SerializableGridLayer cutFillGrid, PointLabel mbPoint,
            List<List<Point>> regionPolylines, List<PointLabel> benchmarks, double rowDirectionDegrees,
            bool canExceedMaxStorageSize = false)
        {
            var softwareName = $"By T3Dv{InstalledProgramsHelper.GetVersionForDisplay()}";
            var layerName = "Serialized Grid";
            // Both grids are serialized with the same layer name and are told apart only by their
            // surface type, design or cut/fill.
            var designStore = designGrid.ToRasterStore(layerName, type: SurfaceLayerTypesV2.Design);
            var cutFillStore = cutFillGrid.ToRasterStore(layerName, type: SurfaceLayerTypesV2.CutFill);
            var toExport = new RasterStoreFast[]
            {
                designStore,
                cutFillStore
            };
            var export = new FieldLevelII_DotGPS_TMX_Export();
            // A false return is only shown as a non-blocking message. No exception is raised, so
            // the caller's completion handler still opens the file and closes the dialog.
            if (!export.Export(filename, toExport, mbPoint, canExceedMaxStorageSize, regionPolylines, benchmarks, rowDirectionDegrees: rowDirectionDegrees))
            {
                MessageBoxHelper.ShowNonblocking(export.ErrorMessage);
            }
        }

        private void onCancel(object sender, RoutedEventArgs args)
        {
            Close();
        }

        /// <summary>
        /// Returns a closed equilateral triangle with side sizeMeters, centred on its centroid. The
        /// apex is 1/√3 of the side above the centre, and the base is 1/(2√3) below it. With size
        /// 2, the apex is at y+1.1548 and the base at y−0.5774, with x±1.
        /// </summary>
        internal static List<Point> GetTriangle(Point center, double sizeMeters)
        {
            var ret = new List<Point>(4)
            {
                new Point(center.X, center.Y + 0.5774 * sizeMeters),
                new Point(center.X + 0.5 * sizeMeters, center.Y - 0.2887 * sizeMeters),
                new Point(center.X - 0.5 * sizeMeters, center.Y - 0.2887 * sizeMeters),
            };
            // Repeating the first vertex closes the outline, so consumers see a closed polyline.
            ret.Add(ret[0]);
            return ret;
        }

        /// <summary>
        /// Returns a closed axis-aligned square with side sizeMeters, not a rotated one. With size
        /// 1.5, the corners are ±0.75 from the centre in X and Y.
        /// </summary>
        internal static List<Point> GetDiamond(Point center, double sizeMeters)
        {
            var ret = new List<Point>(5)
            {
                new Point(center.X - 0.5 * sizeMeters, center.Y + 0.5 * sizeMeters),
                new Point(center.X + 0.5 * sizeMeters, center.Y + 0.5 * sizeMeters),
                new Point(center.X + 0.5 * sizeMeters, center.Y - 0.5 * sizeMeters),
                new Point(center.X - 0.5 * sizeMeters, center.Y - 0.5 * sizeMeters),
            };
            ret.Add(ret[0]);
            return ret;
        }
        /// <summary>
        /// Returns one diagonal segment of length sizeMeters·√2 across the square around the
        /// centre. With left set, it rises from lower-left to upper-right. Without it, it runs from
        /// lower-right to upper-left. Drawing both gives an X.
        /// </summary>
        internal static List<Point> GetLeftTriangle(Point center, bool left, double sizeMeters)
        {
            var half = .5 * sizeMeters;
            var ret = new List<Point>()
            {
                new Point(center.X + (left? -half: half), center.Y - half),
                new Point(center.X + (left? half: -half), center.Y + half),
            };
            return ret;
        }
        /// <summary>
        /// Returns a horizontal or a vertical segment of length sizeMeters through the centre.
        /// Drawing both gives a plus sign.
        /// </summary>
        internal static List<Point> GetUpTriangle(Point center, bool horizontal, double sizeMeters)
        {

            var half = .5 * sizeMeters;
            if (horizontal)
            {
                return new List<Point>()
                {
                    new Point(center.X - half, center.Y),
                    new Point(center.X + half, center.Y),
                };
            }
            else
            {
                return new List<Point>()
                {
                    new Point(center.X, center.Y - half),
                    new Point(center.X, center.Y + half),
                };
            }
        }

        /// <summary>
        /// Returns a closed regular polygon of count vertices on a circle with diameter sizeMeters.
        /// It starts straight above the centre and steps clockwise. With the default 8 and size 2,
        /// the vertices are 1 unit out at every 45°.
        /// </summary>
        internal static List<Point> GetStar(Point center, double sizeMeters, int count = 8)
        {

            var half = .5 * sizeMeters;
            var delta = 2 * Math.PI / count;
            var ret = new List<Point>(count + 1);
            for (var i = 0; i < count; i++)
            {
                var angle = delta * i;
                // Sin is used for X and cos for Y, so angle zero points up (+Y) and growing angles
                // turn toward +X.
                ret.Add(new Point(center.X + half * Math.Sin(angle), center.Y + half * Math.Cos(angle)));
            }
            ret.Add(ret[0]);
            return ret;
        }
    }
}
