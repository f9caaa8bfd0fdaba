/*
 * Holds the main screen's export features. startExportControlFile opens the control-file tool
 * window with a prefilled layer list. addExportMenuItems appends items to the Guides and Layers
 * menus, and each item's enabled state is worked out again whenever its submenu opens. The
 * handlers read the current selection when they run. Most file exports go through saveExport,
 * which asks for a path, runs the export, opens the result and reports failures with telemetry.
 * Guidance lines, boundary uploads and imports instead go through the JdEicHelpers windows and the
 * operations center window.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using ImportExportLib.ReprojectionHelpers;
using MapLib;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using static NGettext.Wpf.Translation;

namespace ControlGradeDesign
{
    /// <summary>
    /// The main screen's exports: to machine control (the Export button), the selected guides'
    /// (Guides menu) and the selected surface's (Layers menu).
    /// </summary>
    public partial class ctrlGradeDesign
    {
        /// <summary>
        /// The export to machine control. Its list starts with the shown original, design and
        /// cut/fill surfaces and the selected guides; more layers can be dropped on it.
        /// </summary>
        private bool startExportControlFile(ToggleButton button)
        {
            // Only the ClosedForServiceOrMaintenance state blocks the export here. It returns
            // false without opening the tool window.
            if (Permissions.CanExport == Permission.ClosedForServiceOrMaintenance)
            {
                MessageBoxHelper.Show(Window.GetWindow(this), _("Exporting is not available at the moment."), _("Export"));
                return false;
            }

            var data = new ExportControlFileModel { ProjVars = ProjVars };
            // Cached values are filled into the model before any layer is listed.
            CacheUtil.PopulateFromCache(data);
            // OfType skips elevation layers of other classes. Only active layers with a grid and
            // one of these three surface types are listed, followed at 619 by the selected guides.
            foreach (var surface in ProjVars.ElevationLayers.OfType<ElevationLayerVariables>().Where(l => l.IsActive && l.GridLayer != null
                && (l.SurfaceType == SurfaceType.OriginalSurface || l.SurfaceType == SurfaceType.DesignSurface || l.SurfaceType == SurfaceType.DifferenceSurface)))
            {
                data.AddToList(surface);
            }
            foreach (var guide in selectedGuides())
            {
                data.AddToList(guide);
            }
            openToolWindow(button, new WindowExportControlFile(data));
            return true;
        }

        /// <summary>
        /// The Guides menu's exports of the selected guides, and the Layers menu's of the selected
        /// surface.
        /// </summary>
        private void addExportMenuItems()
        {
            // Enablement is evaluated each time the parent submenu opens, not when the item is
            // built, so it follows the selection of that moment.
            MenuItem item(MenuItem menu, string header, Action click, Func<bool> enabled)
            {
                var menuItem = new MenuItem { Header = header };
                menuItem.Click += (s, e) => click();
                menu.SubmenuOpened += (s, e) => menuItem.IsEnabled = enabled();
                return menuItem;
            }

            var guides = MenuItemGuides.Items;
            guides.Add(new Separator());
            // Enabled when at least one selected guide can give lines or markers.
            guides.Add(item(MenuItemGuides, _("Export guidance _lines..."), exportGuidanceLines,
                () => selectedGuides().Any(g => g is IExportToLinework || g is IExportAsMarkers)));
            guides.Add(item(MenuItemGuides, _("Export to _CSV..."), exportGuidesToCsv, () => LayerVariables.CanExportToCsv(selectedGuides())));
            guides.Add(item(MenuItemGuides, _("Export _shapefile for Trimble..."), exportGuidesToTrimbleShapefile,
                () => LayerVariables.CanExportToShapefile(selectedGuides())));

            var layers = MenuItemLayers.Items;
            layers.Add(new Separator());
            layers.Add(item(MenuItemLayers, _("Classify selected surface into _zones..."), classifySelectedSurface, () => selectedSurface() != null));
            // `== true` turns the null of "no surface selected" into false.
            layers.Add(item(MenuItemLayers, _("Export selected _image to a display..."), exportSelectedAerialImage,
                () => selectedSurface()?.SourceColorIsARGBByte == true));
            // ProjVars is checked first because the Where would fail on a null project.
            layers.Add(item(MenuItemLayers, _("Export to _KML/KMZ..."), exportSelectedLayersToKml,
                () => ProjVars != null && LayerVariables.CanExportToKml(ProjVars.AllLayers.Where(l => l.IsSelected).ToList())));
            layers.Add(item(MenuItemLayers, _("Export selected surface to a CSV _grid..."), exportSelectedSurfaceToCsvGrid, () => selectedSurface() != null));
            layers.Add(item(MenuItemLayers, _("_Upload selected boundaries..."), uploadSelectedBoundaries,
                () => ProjVars?.BoundaryLayers.Any(l => l.IsSelected) == true));
            layers.Add(item(MenuItemLayers, _("Import from the _operations center..."), importFromOperationsCenter, () => ProjVars != null));
        }

        private List<LayerVariables> selectedGuides()
        {
            // Never returns null: with no project it gives an empty list.
            return ProjVars?.OverlayLayers.Where(l => l.IsSelected).ToList() ?? new List<LayerVariables>();
        }

        /// <summary>
        /// The selected guides' lines and points as guidance for an in-cab display.
        /// </summary>
        private void exportGuidanceLines()
        {
            var owner = Window.GetWindow(this);
            var title = _("Export guidance lines");
            // The permission is checked before the selection, so demo mode shows the message even
            // with nothing selected.
            if (!Permissions.CanExportGuidanceLines)
            {
                MessageBoxHelper.Show(owner, _("You can't save data in demo mode."), title);
                return;
            }

            var guides = selectedGuides();
            if (!guides.Any())
            {
                return;
            }
            // A guide that implements both interfaces contributes both its paths and its markers.
            var paths = guides.OfType<IExportToLinework>().SelectMany(g => g.ExportAsLinework()).ToList();
            var markers = guides.OfType<IExportAsMarkers>().SelectMany(g => g.ExportMarkers()).ToList();
            // The UTM zone and hemisphere of the first selected guide are used for all of them.
            var (zone, hemisphere) = zoneOf(guides[0]);
            JdEicHelpers.WindowExportCurve window;
            // Only an ArgumentOutOfRangeException from building the window is caught. Its message
            // is shown and nothing is exported.
            try
            {
                window = new JdEicHelpers.WindowExportCurve(null, null, null, paths, zone, hemisphere, null, markers) { Owner = owner };
            }
            catch (ArgumentOutOfRangeException e)
            {
                MessageBoxHelper.Show(owner, e.Message, title);
                return;
            }
            window.ShowDialog();
            // The operations center opens in File mode only when the user chose to upload.
            if (window.IsUploadClicked)
                new ControlRallaRiaFieldOperation.WindowRallaRiaFieldOperation { Owner = owner }.ShowDialog(RallaRiaInterface.MyJdTaskWindowTypes.File);
        }

        /// <summary>
        /// The selected boundaries as a shapefile uploaded to the operations center.
        /// </summary>
        private void uploadSelectedBoundaries()
        {
            var owner = Window.GetWindow(this);
            var window = new JdEicHelpers.WindowExportShapefile { Owner = owner };
            window.ShowDialog();
            if (!window.IsUploadClicked)
                return;
            // The temp folder is deleted whole and recreated, so the zip holds only this upload's
            // files. The zip is written into the folder beside "shapes" rather than inside it, so
            // it does not include itself.
            var folder = GlobalProperties.ShapefileUploadTempFolder;
            var shapes = Path.Combine(folder, "shapes");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(shapes);
            var shp = Path.Combine(shapes, FileHelpers.MakeValidFileName(window.FileName) + ".shp");
            // Only selected boundaries that implement IExportToShapefile are written.
            LayerVariables.ExportToShapefile(shp, ProjVars.BoundaryLayers.Where(l => l.IsSelected).OfType<IExportToShapefile>(), CsvExportMode.LatLon, false);
            // The metadata is created before zipping so that it goes into the archive.
            JdEicHelpers.RcdHelpers.CreateMetadataForJdocUpload(shp, window.Client, window.Farm);
            // The zip takes the shapefile's base name, for example "North paddock.zip" for "North
            // paddock.shp".
            System.IO.Compression.ZipFile.CreateFromDirectory(shapes, Path.Combine(folder, Path.GetFileNameWithoutExtension(shp) + ".zip"));
            new ControlRallaRiaFieldOperation.WindowRallaRiaFieldOperation { Owner = owner }.ShowDialog(RallaRiaInterface.MyJdTaskWindowTypes.Shapefile);
        }

        /// <summary>
        /// The operations center in its import mode: it can upload the selected surfaces, and the
        /// layer images it fetches are added to the project.
        /// </summary>
        private void importFromOperationsCenter()
        {
            var window = new ControlRallaRiaFieldOperation.WindowRallaRiaFieldOperation { Owner = Window.GetWindow(this) };
            // Set before ShowDialog so the window can offer the selected surfaces that have a
            // grid.
            window.uploadLayers = ProjVars.ElevationLayers.OfType<ElevationLayerVariables>().Where(l => l.IsSelected && l.GridLayer != null).Select(l => l.ToRasterStore()).ToList();
            window.ShowDialog(RallaRiaInterface.MyJdTaskWindowTypes.Import);
            // Each image fetched once the dialog closes is added at index 0 of the elevation
            // layers through runAction.
            foreach (var image in window.geoImages)
                runAction(new Actions.Layers.AddLayer(ProjVars.ElevationLayers, Actions.Layers.OpenLayers.GeoImage2ElevationLayerVariables(image, null), 0));
        }

        /// <summary>
        /// The selected guides as a CSV table in the projection the user picks.
        /// </summary>
        private void exportGuidesToCsv()
        {
            var owner = Window.GetWindow(this);
            var guides = selectedGuides();
            // Returns silently when the selection can't go to CSV.
            if (!LayerVariables.CanExportToCsv(guides))
            {
                return;
            }

            var options = new Windows.WindowSelectProjectionForCsvOutput
            {
                Owner = owner,
                CoordinateSystemType = Windows.ScopedCoordinateSystemTypes.NamedSystem,
            };
            var (zone, hemisphere) = zoneOf(guides[0]);
            // The dialog starts on the guides' own UTM zone.
            options.SetProjectionToUtm(zone, hemisphere);
            options.ShowDialog();
            if (options.IsCancelled)
            {
                return;
            }
            var projection = options.GetSelectedProjectionInfo();
            // A null projection also returns silently.
            if (projection == null)
            {
                return;
            }

            char delimiter;
            // Any delimiter value other than comma, semicolon or space gives a tab.
            switch (options.FileDelimiter)
            {
                case ImportFileDelimiters.Comma:
                    delimiter = ',';
                    break;
                case ImportFileDelimiters.Semicolon:
                    delimiter = ';';
                    break;
                case ImportFileDelimiters.Space:
                    delimiter = ' ';
                    break;
                default:
                    delimiter = '\t';
                    break;
            }
            // The guides' own UTM zone and geographic WGS 84 are written by the guides themselves,
            // any other system through its projection.
            var wgs84 = projection.GeographicInfo.Datum.Spheroid.KnownEllipsoid == DotSpatial.Projections.Proj4Ellipsoid.WGS_1984;
            // Uses LatLon for a WGS 84 datum with no transform, UTM for WGS 84 Transverse Mercator
            // in the guides' zone and hemisphere, and a named system otherwise. For example,
            // guides in 55 S exported to WGS 84 UTM 56 S take the named-system path.
            // Transform.Name is only reached when Transform is non-null, because the first branch
            // has already taken the null case.
            var mode = wgs84 && projection.Transform == null ? CsvExportMode.LatLon
                : wgs84 && projection.Zone == zone && projection.IsSouth == (hemisphere == "S") && projection.Transform.Name == "Transverse_Mercator" ? CsvExportMode.UTM
                : CsvExportMode.NamedCoordinateSystem;
            // The suggested file name comes from the first guide. With UseDateColumn off an empty
            // date text is passed.
            saveExport(guides[0].DisplayName, csvFilter, _("Export to CSV"), file => LayerVariables.ExportToCsv(file, guides, mode, projection, delimiter,
                options.IncludeColumnHeaders, options.ForceCultureInvariantNumberFormat, options.UseDateColumn ? options.DateColumnText : string.Empty));
        }

        /// <summary>
        /// The selected guides as a latitude/longitude shapefile with Trimble's columns, in the
        /// client, farm and field folders the user names.
        /// </summary>
        private void exportGuidesToTrimbleShapefile()
        {
            var owner = Window.GetWindow(this);
            var guides = selectedGuides();
            if (!LayerVariables.CanExportToShapefile(guides))
            {
                return;
            }

            // This window picks the path itself instead of using saveExport, so failures are
            // handled below with the same telemetry-and-message pattern.
            var window = new Windows.WindowExportPolylineShapefileForTrimble
            {
                Owner = owner,
                FileName = FileHelpers.MakeValidFileName(guides[0].DisplayName),
            };
            window.ShowDialog();
            if (window.IsCancelled)
            {
                return;
            }
            try
            {
                LayerVariables.ExportToShapefile(window.FilePath, guides.OfType<IExportToShapefile>(), CsvExportMode.LatLon, true);
                DialogBoxHelper.OpenExportedFileOrFolder(window.FilePath, owner);
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                MessageBoxHelper.Show(owner, _("Export to shapefile has failed: ") + e.Message, _("Export shapefile"));
            }
        }

        /// <summary>
        /// The selected layers as a KML file, or a KMZ with the surfaces' images.
        /// </summary>
        private void exportSelectedLayersToKml()
        {
            var layers = ProjVars.AllLayers.Where(l => l.IsSelected).ToList();
            // The KMZ form, with images, is chosen from the extension of the chosen file, ignoring
            // case. The file's base name is passed along too.
            saveExport(layers[0].DisplayName, _("KMZ files") + " (*.kmz)|*.kmz|" + _("KML files") + " (*.kml)|*.kml", _("Export to KML"), file => LayerVariables.ExportToKml(file, layers,
                string.Equals(Path.GetExtension(file), ".kmz", StringComparison.OrdinalIgnoreCase), Path.GetFileNameWithoutExtension(file)));
        }

        /// <summary>
        /// The selected surface's cells as a CSV grid.
        /// </summary>
        private void exportSelectedSurfaceToCsvGrid()
        {
            var surface = selectedSurface();
            // The one surface is wrapped in a list and written in Grid mode with comma delimiters.
            saveExport(surface.DisplayName, csvFilter, _("Export to CSV"), file => LayerVariables.ExportToCsvGrid(file, new List<LayerVariables> { surface }, CsvExportMode.Grid, ','));
        }

        /// <summary>
        /// Built on each access, so it is translated into the current language every time.
        /// </summary>
        private string csvFilter => _("CSV files") + " (*.csv)|*.csv|" + _("All files") + " (*.*)|*.*";

        /// <summary>
        /// Asks where to save, runs the export there and opens the result; a failure is reported
        /// as "(title) has failed".
        /// </summary>
        private void saveExport(string name, string filter, string title, Action<string> export)
        {
            var owner = Window.GetWindow(this);
            // AddExtension appends the selected filter's extension when the user types none.
            // OverwritePrompt asks before replacing an existing file.
            var dialog = new SaveFileDialog
            {
                FileName = FileHelpers.MakeValidFileName(name),
                Filter = filter,
                AddExtension = true,
                OverwritePrompt = true,
            };
            // A false or null dialog result returns without exporting.
            if (dialog.ShowDialog(owner) != true)
            {
                return;
            }
            // The try also covers opening the result, so a failure there is reported as a failed
            // export too.
            try
            {
                export(dialog.FileName);
                DialogBoxHelper.OpenExportedFileOrFolder(dialog.FileName, owner);
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                // For the title "Export to CSV" this shows "Export to CSV has failed: " followed
                // by the exception's message.
                MessageBoxHelper.Show(owner, string.Format(_("{0} has failed: "), title) + e.Message, title);
            }
        }

        /// <summary>
        /// The selected surface classified into zones and saved as a prescription shapefile.
        /// </summary>
        private void classifySelectedSurface()
        {
            var surface = selectedSurface();
            if (surface == null)
            {
                return;
            }
            var window = new RasterToVector.WindowClassify(surface.ToRasterStore(), BusyIndicationStatus) { Owner = Window.GetWindow(this) };
            // Cached values are applied after construction and before the window is shown.
            CacheUtil.PopulateFromCache(window);
            window.ShowDialog();
        }

        /// <summary>
        /// The selected image surface as an aerial image for an in-cab display, placed by its
        /// extent in latitude and longitude.
        /// </summary>
        private void exportSelectedAerialImage()
        {
            var surface = selectedSurface();
            var grid = surface?.GridLayer;
            // Returns silently unless the selected surface has a grid and ARGB byte colours.
            if (grid?.Grid == null || !surface.SourceColorIsARGBByte)
            {
                return;
            }

            var envelope = grid.Envelope;
            // The envelope's Left/Top corner is taken as the south-west point and Right/Bottom as
            // the north-east, both converted from the grid's UTM zone and hemisphere.
            var southWest = CoordsConvert.ConvertUtmToLl(envelope.Left, envelope.Top, grid.UtmZone, grid.UtmNS);
            var northEast = CoordsConvert.ConvertUtmToLl(envelope.Right, envelope.Bottom, grid.UtmZone, grid.UtmNS);
            var boundingBox = new Rect(southWest, northEast);
            // The grid's NullValue is passed in with the ARGB cell values.
            var image = BitmapHelpers.CreateBitmapFromARGBByteValues(grid.Grid, grid.NullValue, true).ToBitmap();
            // The display window offers three system types and starts on GS3_2630.
            new JdEicHelpers.WindowExportAerialImage(null, null, null, image, boundingBox)
            {
                Owner = Window.GetWindow(this),
                SystemTypes = new List<JdEicHelpers.SystemType> { JdEicHelpers.SystemType.GS2_2600, JdEicHelpers.SystemType.GS2_2630, JdEicHelpers.SystemType.GS3_2630 },
                SystemType = JdEicHelpers.SystemType.GS3_2630,
            }.ShowDialog();
        }
    }
}
