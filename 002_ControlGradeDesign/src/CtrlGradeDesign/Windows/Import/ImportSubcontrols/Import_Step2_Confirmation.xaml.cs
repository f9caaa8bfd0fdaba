/*
 * Shows the layers produced by an import, lets the user pick which ones to keep, draws preview
 * images of the picked layers and hands the choice back through CloseRequested. Setup stores the
 * raw results. On Loaded they are cleaned on a worker task (an optional merge of many point
 * layers, retyping, simplifying very long point runs) and only then published as ImportResults,
 * after which default selections and group header states are set and each layer's PropertyChanged
 * is watched. Selection changes and edits to selected layers kick a throttle built around
 * preparePreviewImages. That method gathers the selection on the UI thread and builds the bitmaps
 * in getPreviewImages on a pool thread, under a static lock and with cached raster bitmaps. On
 * unload the cached settings are saved, the bitmap cache is dropped and ImportResults is cleared
 * unless OK asked to keep it.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.Models;

using TrackMap3D;

using CommonWindows.HelperCode;

using ControlLayerManagement.Models;

using GongSolutions.Wpf.DragDrop.Utilities;

using ImportExportLib;


using MapLib;

using netDxf.Entities;

using NGettext.Wpf;

using Shapes2DHelper;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;


using Application = System.Windows.Forms.Application;
using Control = System.Windows.Controls.Control;
using DataGrid = System.Windows.Controls.DataGrid;
using LineBreak = System.Windows.Documents.LineBreak;
using Matrix = System.Windows.Media.Matrix;
using Rectangle = System.Drawing.Rectangle;

namespace CtrlGradeDesign.Windows.Import.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for Import_Step2_Confirmation.xaml
    /// </summary>
    public partial class Import_Step2_Confirmation : CommonWindows.HelperCode.NotifyableUserControl, CommonLib.HelperCode.ICacheable
    { 
        /// <summary>
        /// Project model given by Setup; preparePreviewImages reads the envelopes of its
        /// ProjVars.ElevationLayers to test the combined extent.
        /// </summary>
        public static readonly DependencyProperty AppModelProperty = DependencyProperty.Register("AppModel", typeof(ControlGradeDesign.ctrlGradeDesign), typeof(Import_Step2_Confirmation), new PropertyMetadata(null));

        /// <summary>
        /// Default is JoinShortEnds; the value is passed out with CloseRequested by both OK and
        /// Cancel.
        /// </summary>
        public static readonly DependencyProperty GuidesMergeOptionProperty = DependencyProperty.Register("GuidesMergeOption", typeof(GuideMergeOption), typeof(Import_Step2_Confirmation), new PropertyMetadata(GuideMergeOption.JoinShortEnds));

        /// <summary>
        /// Stays at its previous value until Loaded has finished cleaning the raw results from
        /// Setup, and is set to null on unload unless OK cleared _emptyResultWhenUnloaded.
        /// </summary>
        public static readonly DependencyProperty ImportResultsProperty = DependencyProperty.Register("ImportResults", typeof(ImportResults), typeof(Import_Step2_Confirmation), new PropertyMetadata(null));

        public static readonly DependencyProperty SelectableRasterTypesProperty = DependencyProperty.Register("SelectableRasterTypes", typeof(IEnumerable<SurfaceLayerTypesV2>), typeof(Import_Step2_Confirmation), new PropertyMetadata(null));

        /// <summary>
        /// BusyStatus whose Start returns a disposable scope; it wraps both the cleanup on Loaded
        /// and each preview drawing.
        /// </summary>
        public static readonly DependencyProperty ImageGeneratorBusyProperty = DependencyProperty.Register("ImageGeneratorBusy", typeof(BusyStatus), typeof(NotifyableUserControl), new PropertyMetadata(new BusyStatus("")));

        /// <summary>
        /// Replaced by a new list on every preview run rather than changed in place, so bindings
        /// see one assignment per run.
        /// </summary>
        public static readonly DependencyProperty ImagesProperty = DependencyProperty.Register("Images", typeof(List<PreviewLayer>), typeof(NotifyableUserControl), new UIPropertyMetadata(null));

        /// <summary>
        /// Static, so it is shared by every instance: only one getPreviewImages call runs at a
        /// time, and a run that starts while another is drawing waits for it.
        /// </summary>
        private static readonly object LOCKOBJECT = new object();

        public BusyStatus ImageGeneratorBusy
        {
            get
            {
                return (BusyStatus)GetValue(ImageGeneratorBusyProperty);
            }
            set
            {
                SetValue(ImageGeneratorBusyProperty, value);
            }
        }

        public List<PreviewLayer> Images
        {
            get
            {
                return (List<PreviewLayer>)GetValue(ImagesProperty);
            }
            set
            {
                SetValue(ImagesProperty, value);
            }
        }
        public ControlGradeDesign.ctrlGradeDesign AppModel
        {
            get
            {
                return (ControlGradeDesign.ctrlGradeDesign)GetValue(AppModelProperty);
            }
            set
            {
                SetValue(AppModelProperty, value);
            }
        }

        /// <summary>
        /// The Cache attribute marks this value for CacheUtil: it is restored in the constructor
        /// and saved again in the Unloaded handler.
        /// </summary>
        [Cache(GuideMergeOption.JoinShortEnds)]
        public GuideMergeOption GuidesMergeOption
        {
            get
            {
                return (GuideMergeOption)GetValue(GuidesMergeOptionProperty);
            }
            set
            {
                SetValue(GuidesMergeOptionProperty, value);
            }
        }

        public ImportResults ImportResults
        {
            get
            {
                return (ImportResults)GetValue(ImportResultsProperty);
            }
            set
            {
                SetValue(ImportResultsProperty, value);
            }
        }

        public IEnumerable<SurfaceLayerTypesV2> SelectableRasterTypes
        {
            get
            {
                return (IEnumerable<SurfaceLayerTypesV2>)GetValue(SelectableRasterTypesProperty);
            }
            set
            {
                SetValue(SelectableRasterTypesProperty, value);
            }
        }

        /// <summary>
        /// Raised by OK with the selected layers and by Cancel with null results, so a null
        /// sequence means the user backed out.
        /// </summary>
        public event CloseRequestedEventArgs CloseRequested;

        public delegate void CloseRequestedEventArgs(object sender, IEnumerable<ImportLayer> results, GuideMergeOption guideMergeOption);

        /// <summary>
        /// Throttle constructed around preparePreviewImages; callers only Kick it, and the throttle
        /// decides when a preview run actually starts.
        /// </summary>
        private readonly DispatcherThrottle _selectionChangeRedrawer;

        /// <summary>
        /// Reset to true on every Loaded; OK sets it to false when a quality-test point layer is
        /// chosen, so ImportResults survives the unload that follows.
        /// </summary>
        private bool _emptyResultWhenUnloaded = true;

        public Import_Step2_Confirmation()
        {
            // The list box and buttons used by the handlers come from InitializeComponent, so it
            // must run first.
            InitializeComponent();
            Unloaded += importWindow_Confirmation_Cutta_Closed;
            // Created before Loaded can fire, because the Loaded path ends in selection changes
            // that call Kick.
            _selectionChangeRedrawer = new DispatcherThrottle(100, preparePreviewImages);
            Loaded += importWindow_Confirmation_Design_Loaded;
            // Runs after InitializeComponent, so a cached GuidesMergeOption overrides the
            // registered default.
            CacheUtil.RestoreFromCache(this);
        }

        /// <summary>
        /// Async void Loaded handler. It cleans the results given to Setup on a pool thread,
        /// publishes them, then sets the default selection and header states and subscribes to
        /// layer changes.
        /// </summary>
        private async void importWindow_Confirmation_Design_Loaded(object sender, EventArgs e)
        {
            _emptyResultWhenUnloaded = true;
            // CountIsGreaterOrEqualTo is used below, so exactly 25 point layers already triggers
            // the prompt; 24 does not.
            int limitedPointLayerCount = 25; // if more point layers then this we ask if they want to merge.

            using (ImageGeneratorBusy.Start(Translation._("Cromulenting")))
            {
                // Snapshot of the raw results; because the field is cleared after publishing, a
                // later Load without a new Setup skips this cleanup.
                var results = resultsUnclean;
                if (results != null)
                {
                    // The merge and simplification run on a pool thread while the busy scope is
                    // open; ImportResults is assigned only after the await.
                    await Task.Run(() =>
                    {
                        if (results.PointLayers.CountIsGreaterOrEqualTo(limitedPointLayerCount))
                        {
                            if (MessageBoxHelper.Show(Translation._("There are many ({0}) point layers.", results.PointLayers.Count()) + " " + Translation._("We recommend merging them for performance.") + " " + Translation._("Do you want to merge them?"),
                                Translation._("Warning"),
                                MessageBoxButton.YesNo,
                                MessageBoxImage.None,
                                MessageBoxResult.None,
                                null) == MessageBoxResult.Yes)
                            {
                                // One group per distinct (LineType, Color) pair; within a group
                                // each point run goes to either the elevated list or the flat
                                // list. Example: three red ElevationPointsQualityTestOnly layers,
                                // two with Z values and one flat, give one merged elevation layer
                                // and one DrainLine layer.
                                List<ImportPointsLayer> mergedPointLayers = new List<ImportPointsLayer>();
                                // Overwritten by every layer in the group; since the group is
                                // filtered by one colour, it ends up as that colour before it is
                                // used.
                                var anyColor = System.Windows.Media.Colors.Black;
                                foreach (var lineType in results.PointLayers.Select(p => p.LineType).Distinct())
                                {
                                    foreach (var color in results.PointLayers.Where(l => l.LineType == lineType).Select(ll => ll.Color).Distinct())
                                    {
                                        var pointsWithElevation = new List<List<XYZPoint>>();
                                        var pointsWithoutElevation = new List<List<XYZPoint>>();
                                        foreach (var pointLayer in results.PointLayers.Where(l => l.LineType == lineType && l.Color == color))
                                        {
                                            anyColor = pointLayer.Color;
                                            foreach (var points in pointLayer.Points)
                                            {
                                                // A run counts as elevated if any point has a Z that
                                                // is not zero; runs whose points all lack Z or all
                                                // have Z of 0 go to the flat list.
                                                if (points.Any(p => p.HasZ && p.Z != 0))
                                                {
                                                    // New lists are built, so the merged layers do not
                                                    // hold the original layers' run lists.
                                                    pointsWithElevation.Add(new List<XYZPoint>(points));
                                                }
                                                else
                                                {
                                                    pointsWithoutElevation.Add(new List<XYZPoint>(points));
                                                }
                                            }
                                        }
                                        if (pointsWithElevation.Any())
                                        {
                                            // Elevation quality-test groups get one fixed
                                            // translated name; other types get the type
                                            // description followed by a name derived from the
                                            // colour.
                                            mergedPointLayers.Add(new ImportPointsLayer(lineType, pointsWithElevation, (lineType == ImportPointsType.ElevationPointsQualityTestOnly) ? Translation._("Elevation Points") : lineType.Description() + ImportHelpers.GetLineNameByColor(anyColor))
                                            {
                                                Color = anyColor
                                            });
                                        }
                                        if (pointsWithoutElevation.Any())
                                        {
                                            // Flat runs of any type become DrainLine; for example
                                            // a Boundary layer with no Z values ends up as a
                                            // DrainLine layer here.
                                            mergedPointLayers.Add(new ImportPointsLayer(ImportPointsType.DrainLine, pointsWithoutElevation, ImportPointsType.DrainLine.Description() + ImportHelpers.GetLineNameByColor(anyColor))
                                            {
                                                Color = anyColor
                                            });
                                        }
                                    }
                                }
                                // Replaces every point layer, so the original layer objects are no
                                // longer part of the results.
                                results.PointLayers = mergedPointLayers.ToList();
                            }
                        }
                        // This pass runs whether or not the merge was accepted.
                        foreach (var p in results.PointLayers.OrEmptyIfNull())
                        {
                            if(p.LineType==ImportPointsType.DrainLineQualityTestOnly)
                            {
                                p.LineType = ImportPointsType.DrainLine;
                            }
                            // If any single run has more than 5000 points, a simplified copy goes
                            // into PointsSimplified and Points is left untouched. Elevation
                            // quality-test layers switch to the Simplified type, which every later
                            // type check still treats as quality-test elevation points.
                            if (p.Points.Any(pp => pp.Count > 5000))
                            {
                                p.PointsSimplified = RasterMorphs.SimplifySurvey(p.Points);
                                if (p.LineType == ImportPointsType.ElevationPointsQualityTestOnly)
                                {
                                    p.LineType = ImportPointsType.ElevationPointsQualityTestOnlySimplified;
                                }
                            }
                        }
                    });

                    // Assigned after the await, so the property is set back on the UI thread.
                    ImportResults = results;

                    resultsUnclean = null;
                }
            }

            // Runs after ImportResults is set, because autoSelectItems reads
            // ImportResults.AllLayers and PointLayers.
            autoSelectItems();
            initListBoxGroupState();
            if(ImportResults != null)
            {
                // Edits to these layers matter only while they are selected; layer_PropertyChanged
                // checks that.
                foreach (var layer in ImportResults.AllLayers.OrEmptyIfNull())
                {
                    layer.PropertyChanged += layer_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Chooses the default selection: the first raster of each of EG, FG and Cut, every marker
        /// layer, and point layers by the count and type rules below.
        /// </summary>
        private void autoSelectItems()
        {
            bool seenOneFillFile = false;
            bool seenOneCutFile = false;
            bool seenOneDemFile = false;
            // True when any raster layer is listed, whatever its source format.
            bool seenOneGeoTiffFile = listboxImportSurfaces.Items.OfType<ImportRasterLayer>().Any();
            foreach (ImportLayer item in listboxImportSurfaces.Items)
            {
                var rasterLayer = item as ImportRasterLayer;
                if (rasterLayer != null)
                {
                    // Other is reclassified as EG before the choice, so the first raster that is
                    // Other or EG becomes the selected EG surface.
                    if (rasterLayer.RasterType == SurfaceLayerTypesV2.Other) rasterLayer.RasterType = SurfaceLayerTypesV2.EG;
                    // Example: rasters listed as EG, EG, Cut select the first EG and the Cut; the
                    // second EG stays unselected.
                    if (rasterLayer.RasterType == SurfaceLayerTypesV2.EG && !seenOneDemFile)
                    {
                        listboxImportSurfaces.SetItemSelected(item, true);
                        seenOneDemFile = true;
                    }
                    else if (rasterLayer.RasterType == SurfaceLayerTypesV2.FG && !seenOneFillFile)
                    {
                        listboxImportSurfaces.SetItemSelected(item, true);
                        seenOneFillFile = true;
                    }
                    else if (rasterLayer.RasterType == SurfaceLayerTypesV2.Cut && !seenOneCutFile)
                    {
                        listboxImportSurfaces.SetItemSelected(item, true);
                        seenOneCutFile = true;
                    }
                }
                else if (item is ImportMarkerLayer)
                {
                    listboxImportSurfaces.SetItemSelected(item, true);
                }
                else if (item is ImportPointsLayer pointLayer)
                {
                    // When any raster exists, quality-test point layers are left unselected, so
                    // the raster surface comes first.
                    if (((pointLayer.LineType == ImportPointsType.ElevationPointsQualityTestOnly) || (pointLayer.LineType == ImportPointsType.ElevationPointsQualityTestOnlySimplified) || (pointLayer.LineType == ImportPointsType.DrainLineQualityTestOnly)) &&
                        seenOneGeoTiffFile)
                    {
                        continue;
                    }
                    // With at most three point layers in AllLayers, each one is selected.
                    // Otherwise a layer is selected only if every point layer is an elevation
                    // quality-test type whose Points holds fewer than 10000 runs; the count is of
                    // runs, not of points.
                    if (ImportResults.AllLayers.Count(l => l is ImportPointsLayer) <= 3)
                    {
                        listboxImportSurfaces.SetItemSelected(item, true);
                    }
                    else if (ImportResults.PointLayers.All(p => (p.LineType == ImportPointsType.ElevationPointsQualityTestOnly || p.LineType == ImportPointsType.ElevationPointsQualityTestOnlySimplified) && p.Points.Count < 10 * 1000))
                    {
                        listboxImportSurfaces.SetItemSelected(item, true);
                    }
                }
            }
        }

        /// <summary>
        /// Expands each group whose header text matches the group name. A single-item group has its
        /// toggle button hidden; otherwise the header checkbox is checked when every member is
        /// selected and indeterminate (null) when only some are. Any exception during the
        /// visual-tree search is swallowed, so Loaded still completes.
        /// </summary>
        private void initListBoxGroupState()
        {
            try
            {
                listboxImportSurfaces.Refresh();
                var expanders = listboxImportSurfaces.FindVisualChildren<Expander>();
                if (expanders.Any())
                {
                    foreach (CollectionViewGroup group in listboxImportSurfaces.Items.Groups)
                    {
                        foreach (var expander in expanders)
                        {
                            // Expanders and groups are matched by the text of the TextBlock inside
                            // the header checkbox, compared with group.Name.
                            var headerCheckbox = expander.FindChild<CheckBox>("headerCheckBox");
                            var textBlock = headerCheckbox.FindChild<TextBlock>("textBlockImportLayerType");
                            if (textBlock != null && textBlock.Text.Equals(group.Name))
                            {
                                expander.IsExpanded = true;
                                if (group.Items.Count() == 1)
                                {
                                    expander.FindChild<System.Windows.Controls.Primitives.ToggleButton>().Visibility = Visibility.Collapsed;
                                }
                                else if (group.Items.All(i => listboxImportSurfaces.GetItemSelected(i)))
                                {
                                    headerCheckbox.IsChecked = true;
                                }
                                else if (group.Items.Any(i => listboxImportSurfaces.GetItemSelected(i)))
                                {
                                    headerCheckbox.IsChecked = null;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Unloaded handler: saves the cached properties, drops the raster bitmap cache and, unless
        /// OK kept them, clears the results.
        /// </summary>
        private void importWindow_Confirmation_Cutta_Closed(object sender, EventArgs e)
        {
            CacheUtil.CacheValues(this);
            // Once this is null, preview runs pass null, and getPreviewImages builds a fresh local
            // dictionary on each call.
            _rasterAndImageCache = null;
            if (_emptyResultWhenUnloaded)
            {
                ImportResults = null;
            }
        }

        /// <summary>
        /// Must be called before the control loads; the results are only stored here and are
        /// processed in the Loaded handler.
        /// </summary>
        public void Setup(ControlGradeDesign.ctrlGradeDesign appmodel, ImportResults results)
        {
            AppModel = appmodel;
            resultsUnclean = results;
        }

        private ImportResults resultsUnclean;

        /// <summary>
        /// Changes to unselected layers are ignored; a change to a selected layer requests a redraw
        /// and refreshes the OK button.
        /// </summary>
        private void layer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (listboxImportSurfaces.SelectedItems.Contains(sender))
            {
                _selectionChangeRedrawer.Kick();
                refreshOkButton();
            }
        }

        /// <summary>
        /// OK is disabled when nothing is selected. Its label changes when a selected point layer
        /// is one of the quality-test types, because those are surfaced on import.
        /// </summary>
        private void refreshOkButton()
        {
            var selectedItems = listboxImportSurfaces.SelectedItems.Cast<ImportLayer>();
            buttonOk.IsEnabled = selectedItems.Any();
            if (buttonOk.IsEnabled)
            {
                var anyImportPointsAreBoundary = selectedItems.OfType<ImportPointsLayer>().Any(p => p.LineType == ImportPointsType.DrainLineQualityTestOnly || p.LineType == ImportPointsType.ElevationPointsQualityTestOnly || p.LineType == ImportPointsType.ElevationPointsQualityTestOnlySimplified);
                buttonOk.Content = (anyImportPointsAreBoundary) ? Translation._("Surface and import selected data") : Translation._("Import selected data");
            }
        }

        /// <summary>
        /// OK handler: confirms low-accuracy data, decides whether ImportResults must survive
        /// unload, then raises CloseRequested with the selection.
        /// </summary>
        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var results = listboxImportSurfaces.SelectedItems.Cast<ImportLayer>();
                // DefaultIfEmpty(0) turns a selection with no point layers into 0, so no prompt
                // appears. A single selected layer with MaxVerticalError 0.3 does trigger it.
                if (results.OfType<ImportPointsLayer>().Select(pl => pl.MaxVerticalError).DefaultIfEmpty(0d).Max() > 0.0)
                {
                    if (MessageBoxHelper.Show(Translation._("Do you really want to accept low accuracy data?") + Environment.NewLine + Translation._("We strongly recommend you use a high accuracy setting.") + " " + Translation._("Low accuracy data should not be used for design - only for analysis."),
                        Translation._("Alert"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.None,
                        null) == MessageBoxResult.Yes)
                    {
                        // Accepting shows a non-blocking caution and then continues with the
                        // import; declining returns without closing.
                        MessageBoxHelper.ShowNonblocking(Translation._("Only use this low accuracy data for analysis. Do not use it for design or implementation. In short, do not trust this elevation data."), Translation._("Caution!"));
                    }
                    else
                    {
                        return;
                    }
                }

                // Selecting quality-test point layers keeps ImportResults when the control
                // unloads.
                if (results.OfType<ImportPointsLayer>()?.Any(p => p.LineType == ImportPointsType.ElevationPointsQualityTestOnly || p.LineType == ImportPointsType.ElevationPointsQualityTestOnlySimplified || p.LineType == ImportPointsType.DrainLineQualityTestOnly) == true)
                {
                    _emptyResultWhenUnloaded = false;
                }

                // results is a deferred LINQ query over SelectedItems, so handlers that enumerate
                // it see the selection as it is at that moment.
                CloseRequested.Invoke(this, results, GuidesMergeOption);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowNonblocking(Translation._("An error occurred importing the data. Message: {0}", ex.Message));
            }
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Null results tell the handler that nothing is to be imported.
            CloseRequested.Invoke(this, null, GuidesMergeOption);
        }

        /// <summary>
        /// SelectionChanged is a routed event, so a bubbled event that leaves the list's selected
        /// layers unchanged, compared in order by default equality, returns early without a redraw.
        /// </summary>
        private void listboxImportSurfaces_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var newlySelectedLayers = listboxImportSurfaces.SelectedItems.OfType<ImportLayer>().ToList();
            if (selectedLayersForDebouncing.SequenceEqual(newlySelectedLayers))
            {
                return;
            }
            selectedLayersForDebouncing = newlySelectedLayers;
            _selectionChangeRedrawer.Kick();
            e.Handled = true;
            refreshOkButton();
        }

        /// <summary>
        /// Last selection that caused a redraw; SelectionChanged compares against it.
        /// </summary>
        private List<ImportLayer> selectedLayersForDebouncing = new List<ImportLayer>();

        /// <summary>
        /// Maps each raster store to the layer type its bitmap was rendered for and the bitmap
        /// itself; an entry is rebuilt when the type no longer matches.
        /// </summary>
        private Dictionary<RasterStoreFast, (SurfaceLayerTypesV2, WriteableBitmap)> _rasterAndImageCache = new Dictionary<RasterStoreFast, (SurfaceLayerTypesV2, WriteableBitmap)>();

        /// <summary>
        /// Name and frozen bitmap for one preview image, ready for binding.
        /// </summary>
        public class PreviewLayer : CommonLib.HelperCode.NotifyPropertyChanged
        {
            private string _name;
            private BitmapSource _image;

            public PreviewLayer(string v, BitmapSource bitmap)
            {
                Name = v;
                Image = bitmap;
                // The bitmaps are built on a pool thread and shown on the UI thread; a frozen
                // BitmapSource can be used across threads.
                if (Image.CanFreeze)
                {
                    Image.Freeze();
                }
            }
            /// <summary>
            /// Converts a System.Drawing bitmap with ToBitmapSource and then takes the frozen path
            /// above.
            /// </summary>
            public PreviewLayer(string v, Bitmap bitmap) : this(v, bitmap.ToBitmapSource())
            {
            }

            public string Name
            {
                get
                {
                    return _name;
                }
                set
                {
                    setValue(ref _name, value);
                }
            }

            public BitmapSource Image
            {
                get
                {
                    return _image;
                }
                set
                {
                    setValue(ref _image, value);
                }
            }
        }

        /// <summary>
        /// Reads SelectedItems, so it has to run on the UI thread. It warns about very large
        /// extents, then builds the images with getPreviewImages on a pool thread and assigns
        /// Images.
        /// </summary>
        private async Task preparePreviewImages(System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                List<ImportLayer> selectedLayers = listboxImportSurfaces.SelectedItems.OfType<ImportLayer>().ToList();

                cancellationToken.ThrowIfCancellationRequested();

                using (ImageGeneratorBusy.Start(Translation._("Drawing a preview"), false, TimeSpan.Zero))
                {
                    if (selectedLayers.Any())
                    {
                        // Union of the extents of every selected layer.
                        var extent = selectedLayers.Select(l => l.Extent).Union();

                        cancellationToken.ThrowIfCancellationRequested();

                        // Above 10000 in either dimension a non-blocking warning is shown; the
                        // preview is still drawn.
                        if (extent.Width > 10000 || extent.Height > 10000)
                        {
                            MessageBoxHelper.ShowNonblocking(Translation._("The selected data covers a very large area, and if imported will likely not work well. We advise to import less data."));
                        }
                        else
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // Envelopes of the elevation layers already in the project, used for a
                            // second size check.
                            var existingElevationsExtents = AppModel.ProjVars.ElevationLayers.OfType<ElevationLayerVariables>().Select(l => l.GridLayer.Envelope);

                            if (existingElevationsExtents.Any())
                            {
                                extent.Union(existingElevationsExtents.Union());

                                if (extent.Width > 10000 || extent.Height > 10000)
                                {
                                    MessageBoxHelper.ShowNonblocking(Translation._("The existing project and the selected data covers a very large area importing it is likely to not work well. We advise a new project."));
                                }
                            }
                        }
                    }
                    cancellationToken.ThrowIfCancellationRequested();

                    // The selection and the cache are captured here, so the pool thread does not
                    // touch the list box; the token goes both to Task.Run and into
                    // getPreviewImages.
                    Images = await RunWith.RetryOn<Task<List<PreviewLayer>>, AccessViolationException>(
                        () => Task.Run(() => getPreviewImages(selectedLayers, _rasterAndImageCache, cancellationToken), cancellationToken),
                        500,
                        3);
                }
            }
            catch (Exception ex)
            {
                // Failures are sent to Telemetry and shown in a blocking message box; Images keeps
                // its previous list.
                Telemetry.TrackException(ex);
                MessageBoxHelper.Show(Translation._("Couldn't finish drawing preview map. Please try again.") + Environment.NewLine + Translation._("Detail: ") + ex.Message, Translation._("Alert"));
            }
        }

        /// <summary>
        /// Builds one preview per selected raster with all shapes drawn over it, or one linework
        /// and markers image when there are no rasters, plus a survey points image when there are
        /// elevation points. On cancellation it returns whatever images were finished.
        /// </summary>
        private static List<PreviewLayer> getPreviewImages(
            IEnumerable<ImportLayer> selectedLayers,
            System.Collections.Generic.Dictionary<RasterStoreFast, (SurfaceLayerTypesV2, WriteableBitmap)> rasterAndImageCache = null,
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            lock (LOCKOBJECT)
            {
                var imagesToShow = new List<PreviewLayer>();

                try
                {
                    // With no cache supplied, a local dictionary is used, so nothing is reused
                    // between calls.
                    if (rasterAndImageCache == null)
                    {
                        rasterAndImageCache = new Dictionary<RasterStoreFast, (SurfaceLayerTypesV2, WriteableBitmap)>();
                    }

                    // One statistics object collects Z values from elevation rasters and from
                    // elevation and quality-test drain point layers.
                    var mergedZstats = new DataStatistics();
                    cancellationToken.ThrowIfCancellationRequested();
                    var rasterStores = new List<RasterStoreFast>();
                    var points = new List<XYZPoint>();
                    var lineworks = new List<LineworkPath>();
                    var drains = new List<DrainLine>();
                    var safetyLocations = new List<PointLabel>();

                    cancellationToken.ThrowIfCancellationRequested();

                    foreach (var raster in selectedLayers.OfType<ImportRasterLayer>())
                    {
                        // Each raster is named after its type description and takes the chosen
                        // type, and its ZStatistics is cleared before the elevation handling
                        // below.
                        raster.Raster.RasterName = raster.RasterType.Description();
                        rasterStores.Add(raster.Raster);
                        raster.Raster.LayerType = raster.RasterType;
                        raster.Raster.ZStatistics = null;
                        // Every elevation raster is merged in and then given the same mergedZstats
                        // object, so they all share the one object that later MergeWith calls in
                        // this method are applied to.
                        if (raster.RasterType.SurfaceLayerTypeIsElevationModel())
                        {
                            raster.Raster.ZeroCutFillRange = null;
                            mergedZstats.MergeWith(raster.Raster.ZStatistics);
                            raster.Raster.ZStatistics = mergedZstats;
                        }
                    }
                    // Colours are set in a second pass, after every elevation raster has been
                    // merged into mergedZstats.
                    foreach (var raster in selectedLayers.OfType<ImportRasterLayer>())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        setRasterColors(raster.Raster);
                    }

                    foreach (var safetyLocation in selectedLayers.OfType<ImportMarkerLayer>())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        safetyLocations.Add(new PointLabel(safetyLocation.Name, safetyLocation.Position));
                    }

                    foreach (var pointLayer in selectedLayers.OfType<ImportPointsLayer>())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Point types not listed in this switch add nothing to the preview.
                        switch (pointLayer.LineType)
                        {
                            case ImportPointsType.SafetyLocations:
                                // Each point becomes a labelled marker; the label is the point's
                                // "Name" export if it has one, otherwise the layer name.
                                safetyLocations.AddAll(pointLayer.Points
                                    .SelectMany(pp => pp)
                                    .Select((XYZPoint p, int i) => new PointLabel(p.Exports.FindOrDefault("Name")?.ToString() ?? pointLayer.Name, p)));
                                break;

                            case ImportPointsType.DrainLine:
                                foreach (var shape in pointLayer.Points)
                                {
                                    var lw = new LineworkPath(shape, pointLayer.Name)
                                    {
                                        LineColor = pointLayer.Color
                                    };
                                    lineworks.Add(lw);
                                }
                                break;

                            // Quality-test drain lines are drawn in the default drain colour, and
                            // their Z values also join the statistics.
                            case ImportPointsType.DrainLineQualityTestOnly:
                                foreach (var shape in pointLayer.Points)
                                {
                                    var lw = new LineworkPath(shape, pointLayer.Name)
                                    {
                                        LineColor = DrainLine.DefaultDrainColour
                                    };
                                    lineworks.Add(lw);
                                }
                                mergedZstats.MergeWith(new DataStatistics(pointLayer.Points.SelectMany(pp => pp).Select(p => p.Z)));
                                break;

                            case ImportPointsType.Boundary:
                            case ImportPointsType.Irrigation:
                                foreach (var shape in pointLayer.Points)
                                {
                                    LineworkPath lw = new LineworkPath(shape, pointLayer.Name);
                                    // Closes each ring by appending the first point when the last
                                    // point differs: a path A, B, C becomes A, B, C, A.
                                    if (lw.Path.Last() != lw.Path.First())
                                    {
                                        lw.Path.Add(lw.Path.First());
                                    }
                                    lineworks.Add(lw);
                                    // Irrigation lines are red and boundaries dark grey.
                                    lw.LineColor = (pointLayer.LineType == ImportPointsType.Irrigation) ? Colors.Red : System.Windows.Media.Color.FromRgb(40, 40, 40);
                                }
                                break;

                            case ImportPointsType.ElevationPointsQualityTestOnly:
                            case ImportPointsType.ElevationPointsQualityTestOnlySimplified:
                                // These points feed the survey points image and the Z statistics.
                                points.AddRange(pointLayer.Points.SelectMany(pp => pp));
                                mergedZstats.MergeWith(new DataStatistics(pointLayer.Points.SelectMany(pp => pp).Select(p => p.Z)));
                                break;

                        }
                    }
                    cancellationToken.ThrowIfCancellationRequested();

                    var previewShapes = new List<MyShape>();

                    double textSize = 18;

                    foreach (var sl in safetyLocations)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Each marker is a black circle of size 6; a white text label is added
                        // only when the label is not blank.
                        previewShapes.Add(new MyCircle(sl.Position.ToPoint(), 6, Colors.Black));
                        if (!string.IsNullOrWhiteSpace(sl.Label))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            previewShapes.Add(new MyText(sl.Label,
                                                        sl.Position.ToPoint(),
                                                        "Arial",
                                                        textSize,
                                                        0,
                                                        -0.7,
                                                        Colors.White));
                        }
                    }
                    cancellationToken.ThrowIfCancellationRequested();

                    // Passed to DouglasPeuckerReductionMaybeRing as the reduction tolerance for
                    // every linework path.
                    double approxD = 0.05;

                    // Paths that are null or have fewer than two points are skipped.
                    foreach (var line in lineworks.Where(p => p.Path?.Count > 1))
                    {
                        var ptList = line.Path.To2dPoints().ToList();
                        cancellationToken.ThrowIfCancellationRequested();
                        var myPoly = new MyPolyline(LineSimplifier.DouglasPeuckerReductionMaybeRing(ptList, approxD),
                            line.LineColor,
                            line.Width / 10);

                        previewShapes.Add(myPoly);
                    }

                    var allDrainPoints = drains.SelectMany(d => d.Points);

                    cancellationToken.ThrowIfCancellationRequested();
                    // Adds the Z values of the collected elevation points to the shared
                    // statistics.
                    mergedZstats.MergeWith(new DataStatistics(points.Select(p => p.Z).Concat(allDrainPoints.Select(p => p.Z))));

                    // Each raster gives one preview: the cached bitmap, or a freshly rendered one,
                    // with every preview shape drawn inside the raster's envelope.
                    foreach (var rasterStore in rasterStores)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        WriteableBitmap bitmap;
                        // Re-renders when the raster has no entry or its entry was made for a
                        // different layer type, for example after the user switches a raster from
                        // EG to Cut.
                        if (!rasterAndImageCache.ContainsKey(rasterStore) || rasterAndImageCache[rasterStore].Item1 != rasterStore.LayerType)
                        {
                            bitmap = rasterStore.ToBitmap(true);
                            rasterAndImageCache.Remove(rasterStore);
                            rasterAndImageCache.Add(rasterStore, (rasterStore.LayerType, bitmap));
                        }
                        Bitmap sampleImage;

                        // Draw works on a System.Drawing Bitmap, so the cached WriteableBitmap is
                        // converted on every run.
                        sampleImage = rasterAndImageCache[rasterStore].Item2.ToBitmap();
                        
                        sampleImage = previewShapes.Draw(
                                                rasterStore.Envelope,
                                                sampleImage
                                                );
                        imagesToShow.Add(new PreviewLayer(rasterStore.RasterName, sampleImage));
                    }

                    // With no rasters, the shapes are drawn alone on a 7680 by 4320 canvas.
                    if (!rasterStores.Any() && previewShapes.Any())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var bitmap = previewShapes.Draw(
                                7680,
                                4320,
                                cancellationToken
                        );
                        imagesToShow.Add(new PreviewLayer(Translation._("Linework and markers"), bitmap));
                    }

                    // Z range from the merged statistics; ScaledValue uses it with the minimum to
                    // turn each Z into a colour table index.
                    var range = mergedZstats.Maximum - mergedZstats.Minimum;

                    if (points.Any() || drains.Any())
                    {
                        // The survey image starts from a new shape list, so markers and linework
                        // are not drawn on it.
                        previewShapes = new List<MyShape>();

                        float outerCircleD = 6;
                        var colorTable = ColorTablesLib.GetContinuousColorTable(ColorSchemeSettings.Instance.SurfaceColorSchemeV2);
                        foreach (var p in points)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var colorTableIndex = BitmapHelpers.ScaledValue(p.Z, range, mergedZstats.Minimum);
                            // The index from ScaledValue picks matching red, green and blue
                            // entries from the surface colour table, at full opacity.
                            var color = System.Windows.Media.Color.FromArgb(255, (byte)colorTable.ColorTableRed[colorTableIndex], (byte)colorTable.ColorTableGreen[colorTableIndex], (byte)colorTable.ColorTableBlue[colorTableIndex]);
                            previewShapes.Add(new MyCircle(p.ToPoint(), outerCircleD, color));
                        }

                        foreach (var p in allDrainPoints)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var colorTableIndex = BitmapHelpers.ScaledValue(p.Z, range, mergedZstats.Minimum);
                            var color = System.Windows.Media.Color.FromArgb(255, (byte)colorTable.ColorTableRed[colorTableIndex], (byte)colorTable.ColorTableGreen[colorTableIndex], (byte)colorTable.ColorTableBlue[colorTableIndex]);
                            float innerCircleD = outerCircleD;
                            // Drawn as squares of side 6 centred on the point, in the same colour
                            // scale as the survey points.
                            previewShapes.Add(new MyRectangle(new Rect(p.X - innerCircleD / 2, p.Y - innerCircleD / 2, innerCircleD, innerCircleD), color));
                        }

                        // Drawn on the same 7680 by 4320 canvas as the linework image.
                        var surveyImage = previewShapes.Draw(
                                7680,
                                4320,
                                cancellationToken
                        );
                        imagesToShow.Add(new PreviewLayer(Translation._("Survey Points"), surveyImage));
                    }
                    return imagesToShow;

                }
                catch (OperationCanceledException) { }
                return imagesToShow;
            }
        }

        /// <summary>
        /// Elevation models get the surface scheme with a colour table list built from it; Cut and
        /// TopsoilStrip get the cut/fill scheme with the zero cut/fill range; any other type gets
        /// the selected continuous table and no list.
        /// </summary>
        private static void setRasterColors(RasterStoreFast raster)
        {
            if (raster.LayerType.SurfaceLayerTypeIsElevationModel())
            {
                raster.ContinuousColorTable = ColorTablesLib.GetContinuousColorTable(ColorSchemeSettings.Instance.SurfaceColorSchemeV2);             
                raster.ColorTableList = ColorTablesLib.CreateColorTableListFromContinuousColorTable(raster);
            }
            else if (raster.LayerType == SurfaceLayerTypesV2.Cut || raster.LayerType == SurfaceLayerTypesV2.TopsoilStrip)
            {
                raster.SetContinuousColorTable(ColorSchemeSettings.Instance.CutFillColorScheme, ColorSchemeSettings.Instance.ZeroCutFillRange);
                raster.ColorTableList = ColorTablesLib.CreateColorTableListFromContinuousColorTable(raster);
            }
            else
            {
                raster.ColorTableList = null;
                raster.ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable();
            }
        }

        private void importItemsMenuSelectAll_Click(object sender, RoutedEventArgs e)
        {
            listboxImportSurfaces.SelectAll();
        }
        private void importItemsMenuDeselectAll_Click(object sender, RoutedEventArgs e)
        {
            listboxImportSurfaces.UnselectAll();
        }
        private void importItemsMenuInvert_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in listboxImportSurfaces.Items)
            {
                // Flips each item; GetItemSelected compared with true, so any value other than
                // true counts as unselected and becomes selected.
                listboxImportSurfaces.SetItemSelected(item, listboxImportSurfaces.GetItemSelected(item) != true);
            }
        }

        private void listboxImportSurfaces_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the right-button preview as handled stops a right click from changing the
            // list box selection.
            e.Handled = true;
        }

        private void importItemsMenuSelectAllOfType_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext decides the type; of the three calls, only the one
            // matching that layer's type changes anything.
            if (sender is FrameworkElement fe)
            {
                setSelectedIfIs<ImportRasterLayer>(fe.DataContext, true);
                setSelectedIfIs<ImportMarkerLayer>(fe.DataContext, true);
                setSelectedIfIs<ImportPointsLayer>(fe.DataContext, true);
            }        
        }
        private void importItemsMenuDeselectAllOfType_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                setSelectedIfIs<ImportRasterLayer>(fe.DataContext, false);
                setSelectedIfIs<ImportMarkerLayer>(fe.DataContext, false);
                setSelectedIfIs<ImportPointsLayer>(fe.DataContext, false);
            }
        }
        /// <summary>
        /// Sets the selection of every list item of type T, but only when the clicked item is
        /// itself a T.
        /// </summary>
        private void setSelectedIfIs<T>(object dataContext, bool selected)
        {
            if (dataContext is T)
            {
                foreach (var item in listboxImportSurfaces.Items.OfType<T>())
                {
                    listboxImportSurfaces.SetItemSelected(item, selected);
                }
            }
        }

        /// <summary>
        /// Clicking the low-accuracy indicator shows the same advice as the OK warning, without
        /// blocking.
        /// </summary>
        private void lowAccuracyWarnning_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MessageBoxHelper.ShowNonblocking(Translation._("We strongly recommend you use a high accuracy setting."), Translation._("Caution!"));
        }

        /// <summary>
        /// Group header checkbox handler: its DataContext is the group's item collection. An
        /// indeterminate (null) state counts as unchecked and is written back as false, then every
        /// member of the group is selected or deselected to match.
        /// </summary>
        private void updateCheck(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox cb)
            {
                var selected = cb.IsChecked == true;
                cb.IsChecked = selected;
                var catList = (ReadOnlyObservableCollection<object>)cb.DataContext;
                foreach (var item in listboxImportSurfaces.Items.OfType<ImportLayer>())
                {
                    if (catList.Contains(item))
                    {
                        listboxImportSurfaces.SetItemSelected(item, selected);
                    }
                }
            }
        }

        private void importItemsMenuChangePointsType_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's Tag carries the target ImportPointsType; any other Tag is ignored.
            if (((MenuItem)sender).Tag is ImportPointsType importType)
            {
                setSelectedPointLayersImportType(importType);
            }
        }

        private void setSelectedPointLayersImportType(ImportPointsType importType)
        {
            // Changes the type of every selected point layer, including ones the user did not
            // right-click.
            foreach (var pl in listboxImportSurfaces.SelectedItems.OfType<ImportPointsLayer>())
            {
                pl.LineType = importType;
            }
        }
    }
}
