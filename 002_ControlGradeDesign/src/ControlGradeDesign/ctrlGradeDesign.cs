using CommonLib;
using CommonLib.HelperCode;
using CommonLib.Models;
using CommonWindows;
using ControlGradeDesign.HelperCode;
using ControlGradeDesign.Windows;
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlOverlays.Models;
using ControlRegionSelection;
using GradeDesignProjectVariables;
using MapLib;
using Mapper;
using MapperToolbar;
using Microsoft.Win32;
using ScriptableActions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using static NGettext.Wpf.Translation;

namespace ControlGradeDesign
{
    /// <summary>
    /// The main screen: holds the open project, the user's settings and the licence's permissions.
    /// </summary>
    public partial class ctrlGradeDesign : CommonWindows.HelperCode.NotifyableUserControl, CommonLib.HelperCode.ICacheable
    {
        private ProjectVariables _projVars;
        private Settings _globalSettings;
        private string _latestVersion;
        private string _projectToLoadOnBoot;
        private bool _isStarted;

        /// <summary>
        /// The main screen of the program; set when it is created.
        /// </summary>
        public static ctrlGradeDesign Instance { get; private set; }

        /// <summary>
        /// Raised (on the UI thread) when the project's file name or its unsaved-changes flag
        /// changes, and when another project is opened.
        /// </summary>
        public event EventHandler OnProjectFilenameChangedEvent;

        /// <summary>
        /// Raised when another project takes the place of the open one (a new or an opened project).
        /// </summary>
        public event EventHandler OnProjectTypeChangedEvent;

        /// <summary>
        /// Raised when the user asks to update the program now; the window hosting the screen does
        /// the update.
        /// </summary>
        public event EventHandler RequestOnlineUpdateEvent;

        public ctrlGradeDesign()
        {
            Instance = this;

            // The layer types a project file may hold, for the project's XML serialiser: surfaces,
            // boundaries, regions, the guides of the guides slice and the drainage designs, with the
            // kinds of cross-section their lines hold.
            ProjectVariables.ExtraTypes = new[]
            {
                typeof(ControlLayerManagement.Models.ElevationLayerVariables), typeof(ControlLayerManagement.Models.BoundaryLayerVariables), typeof(ControlLayerManagement.Models.RegionLayerVariables),
                typeof(PointOverlay), typeof(LineOverlay), typeof(CircleOverlay), typeof(StripOverlay), typeof(PolylineOverlay), typeof(PolygonOverlay),
                typeof(ABLinesOverlay), typeof(ElevationsGridOverlay), typeof(SlopesGridOverlay), typeof(ContourLinesOverlay), typeof(SlopeIndicator),
                typeof(ControlFlowPath.FlowPathOverlay),
                typeof(DamOverlay), typeof(ControlOverlays.SurfaceSweepTool.SweepSurfaceOverlay), typeof(ControlOverlays.ContoursTool.ContourModels.ContourBankData),
                typeof(MapLib.Design_Tools.DamCrossSectionByNumbers), typeof(MapLib.Design_Tools.SweepProfileWithDrainByNumbers),
            };

            GlobalSettings = loadGlobalSettings();
            // Demonstration limits apply until the licence has been checked once the screen is shown.
            Permissions = new Permissions(dealerDemoMode: true);

            // The map reads the settings and permissions above when the view creates it.
            InitializeComponent();

            CacheUtil.PopulateFromCache(this);
            applyCachedSettings();
            hookUpScreen();

            ProjVars = new ProjectVariables();

            Loaded += ctrlGradeDesign_Loaded;
        }

        /// <summary>
        /// The user's settings, read from the settings file at start (the defaults when there is
        /// none). Each change is written back at once, and everything again at Shutdown.
        /// </summary>
        public Settings GlobalSettings
        {
            get => _globalSettings;
            private set
            {
                if (_globalSettings != null)
                    _globalSettings.PropertyChanged -= globalSettings_PropertyChanged;
                _globalSettings = value;
                if (_globalSettings != null)
                    _globalSettings.PropertyChanged += globalSettings_PropertyChanged;
                onPropertyChanged();
            }
        }

        /// <summary>
        /// What the licence lets the user do.
        /// </summary>
        public Permissions Permissions { get; private set; }

        /// <summary>
        /// Progress of long work, shown by the busy indicator.
        /// </summary>
        public BusyStatus BusyIndicationStatus { get; } = new BusyStatus();

        /// <summary>
        /// The newest version the update check found, for display.
        /// </summary>
        public string LatestVersion
        {
            get => _latestVersion;
            set => setValue(ref _latestVersion, value);
        }

        /// <summary>
        /// The open project. Setting another one releases the previous project (its autosave stops)
        /// and raises OnProjectTypeChangedEvent and OnProjectFilenameChangedEvent.
        /// </summary>
        public ProjectVariables ProjVars
        {
            get => _projVars;
            set
            {
                // ProjectVariables compares by content, so the replacement is checked by reference.
                var previous = _projVars;
                if (ReferenceEquals(previous, value))
                    return;

                if (previous != null)
                {
                    previous.PropertyChanged -= projVars_PropertyChanged;
                    detachProject(previous);
                }
                _projVars = value;
                if (value != null)
                {
                    value.PropertyChanged += projVars_PropertyChanged;
                    attachProject(value);
                }

                onPropertyChanged();
                previous?.Dispose();

                OnProjectTypeChangedEvent?.Invoke(this, EventArgs.Empty);
                OnProjectFilenameChangedEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A project file to open at start (the file the program was opened with). It is opened
        /// once the licence check at start is done, or at once when set after it.
        /// </summary>
        public string ProjectToLoadOnBoot
        {
            get => _projectToLoadOnBoot;
            set
            {
                if (setValue(ref _projectToLoadOnBoot, value) && _isStarted && !string.IsNullOrEmpty(value))
                    loadProject(value);
            }
        }

        /// <summary>
        /// Called before the program closes. Unsaved changes are offered for saving: Cancel, or a
        /// save that fails or is not given a file name, returns false so the program stays open.
        /// Otherwise the settings and cached values are written and true is returned. It finishes
        /// before returning, so a caller in a Closing handler can still cancel the close.
        /// </summary>
        public Task<bool> Shutdown()
        {
            if (!confirmReplaceProject())
                return Task.FromResult(false);

            closeActiveTool();
            saveGlobalSettings();
            storeCachedSettings();
            CacheUtil.SaveCachableValues(this);
            layersTabControl.SaveToCache();
            return Task.FromResult(true);
        }

        private void ctrlGradeDesign_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= ctrlGradeDesign_Loaded;
            // Queued so the main window is drawn before the licence window opens over it.
            Dispatcher.BeginInvoke(new Action(start), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Checks the licence and then opens the project given at start. The licence window opens
        /// while the saved licence is not valid; closing it without one shuts the program down.
        /// </summary>
        private void start()
        {
            new CredentialsWindow { Owner = Window.GetWindow(this) }.ShowDialogIfRequired();

            // Without a valid licence the licence window has shut the program down.
            if (CredentialsWindow.CredentialsAreValid() == false)
                return;

            Permissions.SetFor(CredentialsWindow.IsActiveDealerDemo());

            _isStarted = true;
            if (!string.IsNullOrEmpty(ProjectToLoadOnBoot))
                loadProject(ProjectToLoadOnBoot);
        }

        /// <summary>
        /// Opens the project file in place of the open project. A file that cannot be opened is
        /// reported and the open project stays.
        /// </summary>
        private void loadProject(string fileName)
        {
            ProjectVariables loaded;
            try
            {
                using (BusyIndicationStatus.Start(_("Opening project")))
                {
                    loaded = ProjectVariables.Load(fileName);
                }
            }
            catch (Exception ex)
            {
                // Load has already sent what it did not expect to telemetry, and words the failures
                // users can act on (missing file, file in use, wrong format) for them.
                IdHandler.ContinueAfter(ProjVars.AllLayers.Select(l => l.Id).DefaultIfEmpty(0).Max());
                MessageBoxHelper.Show(Window.GetWindow(this), ex.Message, _("The project could not be opened"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ProjVars = loaded;
            addRecentFile(fileName);
        }

        /// <summary>
        /// Saves the project to its file. A project never saved, or whose file is read-only, is
        /// saved under a name the user picks, as is every project with askForName (save as).
        /// Returns false when no name is picked or the save fails.
        /// </summary>
        private bool saveProject(ProjectVariables projVars, bool askForName = false)
        {
            var fileName = projVars.Filename;
            if (askForName || string.IsNullOrEmpty(fileName) || projVars.IsReadOnly)
            {
                var dialog = new SaveFileDialog
                {
                    Filter = _("Project files") + " (*" + PROJECT_FILE_EXTENSION + ")|*" + PROJECT_FILE_EXTENSION,
                    DefaultExt = PROJECT_FILE_EXTENSION,
                    AddExtension = true,
                    OverwritePrompt = true,
                    FileName = string.IsNullOrEmpty(fileName) ? string.Empty : System.IO.Path.GetFileName(fileName),
                };

                if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                    return false;
                fileName = dialog.FileName;
            }

            try
            {
                using (BusyIndicationStatus.Start(_("Saving project")))
                {
                    projVars.Save(fileName);
                }
                addRecentFile(projVars.Filename);
                return true;
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                MessageBoxHelper.Show(Window.GetWindow(this),
                    _("The project could not be saved.") + Environment.NewLine + Environment.NewLine + ex.Message,
                    _("Save failed"), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private void projVars_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, _projVars))
                return;

            // The read-only flag announces itself as a Filename change.
            if (e.PropertyName != nameof(ProjectVariables.Filename) && e.PropertyName != nameof(ProjectVariables.IsModified))
                return;

            // Autosave and change notices can come from other threads; listeners update the window.
            if (Dispatcher.CheckAccess())
                OnProjectFilenameChangedEvent?.Invoke(this, EventArgs.Empty);
            else
                Dispatcher.BeginInvoke(new Action(() => OnProjectFilenameChangedEvent?.Invoke(this, EventArgs.Empty)));
        }

        private void globalSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            saveGlobalSettings();
        }

        /// <summary>
        /// The saved settings, or the defaults when there are none or the file cannot be read (it
        /// is then rewritten by the next save).
        /// </summary>
        private static Settings loadGlobalSettings()
        {
            try
            {
                return Settings.Load() ?? new Settings();
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                // XmlSerializer reports a malformed file as an InvalidOperationException.
                Telemetry.TrackException(ex, true);
                return new Settings();
            }
        }

        private void saveGlobalSettings()
        {
            try
            {
                GlobalSettings?.Save();
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                Telemetry.TrackException(ex, true);
            }
        }
    

        #region The screen's state

        // Web pages the Help menu and the empty map's logo open.
        private const string FACEBOOK_MIROLIX_URL = "https://www.facebook.example/Mirolix";
        private const string TWITTER_MIROLIX_URL = "https://twitter.example/Mirolix";
        private const string TWITTER_TORVORIX_URL = "https://twitter.example/TorvoRix";
        private const string CHANGE_LOG_URL = "https://updates.vendor.example/TorvoRix+/ChangeLog.html";

        private const string PROJECT_FILE_EXTENSION = ".pctgdp";
        private const string PROJECT_PROG_ID = "TorvoRix.Project";
        private const int MAX_RECENT_FILES = 10;
        // Seconds between automatic backups of an open project.
        private const int AUTO_SAVE_PERIOD = 300;
        // Elevation difference (m) the magic wand accepts from the picked cell.
        private const double MAGIC_WAND_TOLERANCE = 0.05;
        // Distance (m) from the line through its neighbours within which Clean removes a vertex.
        private const double CLEAN_THRESHOLD = 0.1;
        // Cells by which the surface selection menu grows, shrinks or edges a selection.
        private const int SELECTION_STEP_CELLS = 1;

        /// <summary>
        /// Opens the list of automatic backups of projects, to restore one.
        /// </summary>
        public static RoutedCommand ManageAutoBackupsCommand { get; } =
            new RoutedUICommand("Manage automatic backups", "ManageAutoBackups", typeof(ctrlGradeDesign));

        /// <summary>
        /// Runs the undoable actions of the screen; Edit > Undo / Redo and the action log use it.
        /// </summary>
        private readonly UndoManager _undoManager = new UndoManager();

        /// <summary>
        /// Where (UTM) the map's context menu was opened; the nearest-layer actions act there.
        /// </summary>
        private Point? _lastContextMenuUtmPosition;

        /// <summary>
        /// The layers drawn on the map, and the collection each belongs to.
        /// </summary>
        private readonly Dictionary<LayerVariables, LayerVariablesCollection> _shownLayers = new Dictionary<LayerVariables, LayerVariablesCollection>();

        /// <summary>
        /// Closes what the checked tool button opened; keyed by the button.
        /// </summary>
        private readonly Dictionary<ToggleButton, Action> _toolClosers = new Dictionary<ToggleButton, Action>();

        /// <summary>
        /// The window of each open tool, keyed by its button.
        /// </summary>
        private readonly Dictionary<ToggleButton, Window> _toolWindows = new Dictionary<ToggleButton, Window>();

        /// <summary>
        /// The editor each open tool window was made by (see openToolWindow).
        /// </summary>
        private readonly Dictionary<Window, OverlayEditor> _toolEditors = new Dictionary<Window, OverlayEditor>();

        /// <summary>
        /// The collection a new, sliced or multi-sliced geometry goes to while such a tool is on.
        /// </summary>
        private LayerVariablesCollection _geometryTarget;

        /// <summary>
        /// The editor drawing a new geometry or a cut line; null while no such tool is on.
        /// </summary>
        private GeometryEditor2 _drawingEditor;

        /// <summary>
        /// The editor of the guide a New-guide tool is placing.
        /// </summary>
        private OverlayEditor _creatingGuideEditor;

        /// <summary>
        /// How surface areas are chosen while a ControlRegionSelection command is on the map.
        /// </summary>
        private SelectionType? _surfaceSelectionType;

        private string _mapperCursorText = string.Empty;
        private Point? _lastCursorUtm;
        private Point? _cursorDragStart;
        private Thickness _cursorDragStartMargin;

        /// <summary>
        /// The cursor read-out below the map: UTM, latitude/longitude and, with all values, the
        /// value of each shown surface at the cursor.
        /// </summary>
        public string MapperCursorText
        {
            get => _mapperCursorText;
            private set => setValue(ref _mapperCursorText, value);
        }

        /// <summary>
        /// The main screen's region-selection buttons; the surface selection actions use them.
        /// </summary>
        public ctrlRegionSelectButtons CtrlRegionSelectButtons => RegionSelectButtons;

        /// <summary>
        /// The recently opened or saved project files, newest first.
        /// </summary>
        [Cache]
        public List<string> RecentFiles { get; set; } = new List<string>();

        /// <summary>
        /// The colour choices (ColorSchemeSettings.Instance) as remembered between sessions.
        /// </summary>
        [Cache]
        public ColorSettings ColorSettings { get; set; } = new ColorSettings();

        /// <summary>
        /// The units chosen for display, as remembered between sessions.
        /// </summary>
        [Cache]
        public UnitsSettings UnitsSettings { get; set; } = new UnitsSettings();

        [Cache(true)]
        public bool CursorShowsUtm { get; set; } = true;

        [Cache(false)]
        public bool CursorShowsLatLon { get; set; }

        [Cache(false)]
        public bool CursorShowsAllValues { get; set; }

        #endregion

        #region Wiring the view

        /// <summary>
        /// Binds the commands the menus, the layer panel, the map's editors and the tools raise,
        /// and the handlers the view leaves to the code.
        /// </summary>
        private void hookUpScreen()
        {
            // Project and edit commands.
            bind(ApplicationCommands.Save, (s, e) => saveProject(ProjVars), (s, e) => e.CanExecute = ProjVars != null);
            bind(ApplicationCommands.SaveAs, (s, e) => saveProject(ProjVars, askForName: true), (s, e) => e.CanExecute = ProjVars != null);
            bind(ApplicationCommands.Undo, (s, e) => undo(), (s, e) => e.CanExecute = _undoManager.CanUndo);
            bind(ApplicationCommands.Redo, (s, e) => redo(), (s, e) => e.CanExecute = _undoManager.CanRedo);

            // The layer panel's commands.
            bind(ControlLayerManagement.Commands.ActivateIndividual, layerActivateIndividual_Executed);
            bind(ControlLayerManagement.Commands.VisibilitySet, layerVisibilitySet_Executed);
            bind(ControlLayerManagement.Commands.LayerSetDisplayName, layerSetDisplayName_Executed);
            bind(ControlLayerManagement.Commands.SelectIndividual, layerSelectIndividual_Executed);
            bind(ControlLayerManagement.Commands.LayerDelete, layerDelete_Executed);
            bind(ControlLayerManagement.Commands.LayersDelete, layersDelete_Executed);
            bind(ControlLayerManagement.Commands.LayerAddDesignElevation, layerAddDesignElevation_Executed);
            bind(ControlLayerManagement.Commands.ChangeLayerTabIndex, changeLayerTabIndex_Executed);
            bind(ControlLayerManagement.Commands.LayerCreateBoundaryFromSelected, layerCreateBoundaryFromSelected_Executed, canCreateFromSelectedSurface);
            bind(ControlLayerManagement.Commands.LayerCreateRegionFromSelected, layerCreateRegionFromSelected_Executed, canCreateFromSelectedSurface);

            // The geometry editor's commands, and the screen's own.
            bind(Commands.RegionInsertVertex, regionInsertVertex_Executed);
            bind(Commands.RegionDeleteEdge, regionDeleteEdge_Executed);
            bind(Commands.RegionDeleteVertex, regionDeleteVertex_Executed);
            bind(Commands.RegionMoveVertex, regionMoveVertex_Executed);
            bind(Commands.RegionSplit, regionSplit_Executed);
            bind(Commands.RegionAddGeometry, regionAddGeometry_Executed);
            bind(Commands.EditGuideCommand, (s, e) => editGuide(), (s, e) => e.CanExecute = selectedGuide() != null);
            bind(Commands.OnlineUpdate, (s, e) => RequestOnlineUpdateEvent?.Invoke(this, EventArgs.Empty));

            // The guide editors' commands.
            bind(ControlOverlays.Commands.CreatePoint, createPoint_Executed);
            bind(ControlOverlays.Commands.DeletePoint, deletePoint_Executed);
            bind(ControlOverlays.Commands.CreateLine, createLine_Executed);
            bind(ControlOverlays.Commands.DeleteLine, deleteLine_Executed);
            bind(ControlOverlays.Commands.CreateCircle, createCircle_Executed);
            bind(ControlOverlays.Commands.CreateStrip, createStrip_Executed);
            bind(ControlOverlays.Commands.CreatePolyline, createPolyline_Executed);
            bind(ControlOverlays.Commands.CreatePolygon, createPolygon_Executed);
            bind(ControlOverlays.Commands.CreateABLines, createABLines_Executed);
            bind(ControlOverlays.Commands.CreateElevationsGrid, createElevationsGrid_Executed);
            bind(ControlOverlays.Commands.CreateSlopesGrid, createSlopesGrid_Executed);
            bind(ControlOverlays.Commands.CreateContourLines, createContourLines_Executed);
            bind(ControlOverlays.Commands.CreateSlopeIndicator, createSlopeIndicator_Executed);
            bind(ControlOverlays.Commands.CreateFlowPaths, createFlowPaths_Executed);
            bind(ControlOverlays.Commands.CreateDam, createDam_Executed);
            bind(ControlOverlays.Commands.ResetUndoRedo, (s, e) => _undoManager.Reset());
            bind(ControlOverlays.Commands.MoveVertex, overlayMoveVertex_Executed);
            bind(ControlOverlays.Commands.DeleteVertex, overlayDeleteVertex_Executed);
            bind(ControlOverlays.Commands.InsertVertex, overlayInsertVertex_Executed);
            bind(ControlOverlays.Commands.AddVertex, overlayAddVertex_Executed);
            bind(ControlOverlays.Commands.SplitPolyline, splitPolyline_Executed);
            bind(ControlOverlays.Commands.AddPolylinePoint, addPolylinePoint_Executed);
            bind(ControlOverlays.Commands.UpdateGeometryParameters, updateGeometryParameters_Executed);

            // The region-selection buttons.
            bind(ControlRegionSelection.Commands.SelectPolygonArea, (s, e) => startSurfaceSelection(MappingCursorType.InspectArea, e.Parameter));
            bind(ControlRegionSelection.Commands.SelectRectangleArea, (s, e) => startSurfaceSelection(MappingCursorType.InspectBox, e.Parameter));
            bind(ControlRegionSelection.Commands.SelectMagicWandArea, (s, e) => startSurfaceSelection(MappingCursorType.InspectAreaMagicWand, e.Parameter));

            // Menu items and buttons without a handler in the view.
            menuItemNewProject.Click += (s, e) => newProject();
            menuItemOpen.Click += (s, e) => openProject();
            menuItemImportLayersFromProject.Click += (s, e) => importLayersFromProject();
            menuItemImportData.Click += (s, e) => importData();
            buttonImport.Click += (s, e) => importData();
            layersTabControl.AllowDrop = true;
            layersTabControl.Drop += layersTabControl_Drop;
            menuPrint.Click += (s, e) => printMap();
            menuLayerDeleter.Click += (s, e) => deleteLayersInBulk();
            MenuItemGuidesLayerEdit.Click += (s, e) => editGuide();
            MenuGuideImport.Click += (s, e) => importGuides(false);
            MenuImportCsv.Click += (s, e) => importGuides(true);
            MenuItemGuidesSelectAll.Click += (s, e) => runAction(new Actions.Layers.SelectAll(ProjVars.OverlayLayers));
            buttonChooseCreateTool.Click += (s, e) => showCreateToolChoice(buttonCreatePointToPoint.Visibility != Visibility.Visible);
            buttonShowInGoogleEarth.Click += (s, e) => mapper.ExportCurrentViewAsKmz();
            foreach (var toggle in createToolToggles())
            {
                toggle.Click += createToolToggle_Click;
            }
            buttonCreatePointToPoint.IsChecked = true;
            showCreateToolChoice(false);

            ctrlMultiSplitBoundaryButton.ApplyMultiSliceEvent += (s, lines) => multiSlice(ProjVars.BoundaryLayers, lines);
            ctrlMultiSplitRegionButton.ApplyMultiSliceEvent += (s, lines) => multiSlice(ProjVars.RegionLayers, lines);
            ctrlMultiSplitBoundaryButton.Checked += (s, e) => closeActiveTool();
            ctrlMultiSplitRegionButton.Checked += (s, e) => closeActiveTool();

            addLayersMenuItems();
            addGuideToolMenuItems();
            addExportMenuItems();

            // The map.
            mapper.ContextMenuOpening += (s, e) => _lastContextMenuUtmPosition = mapper.GetUtmPosition(Mouse.GetPosition(mapper));
            mapper.OnMouseMoveEvent += mapper_OnMouseMoveEvent;
            mapper.RectangleAreaSelectedEvent += mapper_RectangleAreaSelectedEvent;
            mapper.PolygonAreaSelectedEvent += mapper_PolygonAreaSelectedEvent;
            mapper.MagicWandInitialPointSelectedEvent += mapper_MagicWandInitialPointSelectedEvent;

            // The cursor read-out's choices.
            menuItemShowUtm.IsChecked = CursorShowsUtm;
            menuItemShowLl.IsChecked = CursorShowsLatLon;
            menuItemShowAllCursorValues.IsChecked = CursorShowsAllValues;

            layersTabControl.Initialize();
            textBlockQuip.Text = Quips.GetRandomQuip();
            _undoManager.Changed += (s, e) =>
            {
                CommandManager.InvalidateRequerySuggested();
                showSurfaceSelections();
            };
        }

        private void bind(ICommand command, ExecutedRoutedEventHandler executed, CanExecuteRoutedEventHandler canExecute = null)
        {
            var binding = new CommandBinding(command, executed);
            if (canExecute != null)
                binding.CanExecute += canExecute;
            CommandBindings.Add(binding);
        }

        /// <summary>
        /// Runs the action through the undo manager; false when it did nothing.
        /// </summary>
        private bool runAction(UndoableAction action)
        {
            try
            {
                return _undoManager.Run(action);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                Telemetry.TrackException(ex);
                MessageBoxHelper.Show(Window.GetWindow(this), ex.Message, _("The change could not be made"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private void undo()
        {
            _undoManager.Undo();
        }

        private void redo()
        {
            _undoManager.Redo();
        }

        #endregion

        #region The project on the screen

        private IEnumerable<LayerVariablesCollection> collectionsOf(ProjectVariables projVars)
        {
            yield return projVars.ElevationLayers;
            yield return projVars.BoundaryLayers;
            yield return projVars.RegionLayers;
            yield return projVars.OverlayLayers;
        }

        /// <summary>
        /// Shows the project: the layer panel lists its layers, the map draws them, the recorded
        /// actions of the previous project are forgotten, and automatic backups run.
        /// </summary>
        private void attachProject(ProjectVariables projVars)
        {
            _undoManager.Reset();
            projVars.AutoSavePeriod = AUTO_SAVE_PERIOD;

            layersTabControl.InitializeForProject(projVars.BoundaryLayers, projVars.ElevationLayers, projVars.RegionLayers, projVars.OverlayLayers);
            layersTabControl.PixelSizeMeters = projVars.PixelSizeMeters;
            if (projVars.IsUtmZoneDefined)
            {
                mapper.UTMZone = projVars.UtmZone;
                mapper.UTMNS = projVars.UtmNs;
            }

            foreach (var collection in collectionsOf(projVars))
            {
                collection.CollectionChanged += layers_CollectionChanged;
                foreach (var layer in collection.ToList())
                {
                    showLayer(layer, collection);
                }
                refreshHaveLayerFlags(collection);
            }
            orderElevationRasters();

            if (projVars.AllLayers.Count > 0)
            {
                // Queued, so the map has its size before it fits the layers.
                Dispatcher.BeginInvoke(new Action(() => mapper.ZoomToFullExtent(true)), DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Takes the project off the screen before another replaces it.
        /// </summary>
        private void detachProject(ProjectVariables projVars)
        {
            closeActiveTool();
            foreach (var collection in collectionsOf(projVars))
            {
                collection.CollectionChanged -= layers_CollectionChanged;
                foreach (var layer in collection.ToList())
                {
                    hideLayer(layer);
                }
            }
            _shownLayers.Clear();
            mapper.DeleteAllLayers();
        }

        private void layers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ProjVars.SetModifiedFlag();
            var collection = (LayerVariablesCollection)sender;
            // A reset or a replacement is taken as a new list: what is gone is hidden, what is new
            // is shown.
            var current = collection.ToList();
            var gone = _shownLayers.Where(p => ReferenceEquals(p.Value, collection) && !current.Contains(p.Key)).Select(p => p.Key).ToList();
            var changed = gone.Concat(current.Where(l => !_shownLayers.ContainsKey(l))).ToList();
            foreach (var layer in gone)
            {
                hideLayer(layer);
            }
            foreach (var layer in current)
            {
                showLayer(layer, collection);
            }
            if (ReferenceEquals(collection, ProjVars?.ElevationLayers))
            {
                orderElevationRasters();
                layersTabControl.PixelSizeMeters = ProjVars.PixelSizeMeters;
                // The tools work from the real surfaces; their own result layers coming and going
                // must not start them again.
                if (changed.Any(l => l.IsRealSurface))
                    surfacesChanged();
            }
            refreshHaveLayerFlags(collection);
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Draws the layer on the map (once): a surface as a raster, a boundary or region through
        /// its geometry editor, a guide through its own editor.
        /// </summary>
        private void showLayer(LayerVariables layer, LayerVariablesCollection collection)
        {
            if (layer == null || _shownLayers.ContainsKey(layer))
                return;
            _shownLayers[layer] = collection;

            switch (layer)
            {
                case ElevationLayerVariables surface:
                    surface.PropertyChanged += surface_PropertyChanged;
                    drawSurface(surface);
                    break;
                case GeometryLayerVariables geometry:
                    if (geometry.Editor is GeometryEditor2 geometryEditor)
                    {
                        // Back after an undo: its editor draws it again.
                        if (geometry.IsActive)
                            geometryEditor.Update();
                    }
                    else
                    {
                        new GeometryEditor2(mapper, geometry) { TargetLayersCollection = collection };
                    }
                    break;
                default:
                    var editor = layer.Editor as OverlayEditor ?? createGuideEditor(layer);
                    if (editor != null && layer.IsActive)
                        editor.Update();
                    break;
            }
        }

        /// <summary>
        /// Removes the layer from the map; its editor stays with it, in case an undo brings it back.
        /// </summary>
        private void hideLayer(LayerVariables layer)
        {
            _shownLayers.Remove(layer);
            switch (layer)
            {
                case ElevationLayerVariables surface:
                    surface.PropertyChanged -= surface_PropertyChanged;
                    mapper.DeleteRasterLayer(surface.MapperId);
                    break;
                default:
                    if (layer.Editor is GeometryEditor2 geometryEditor)
                    {
                        geometryEditor.EditMode = GeometryEditor2.EditState.None;
                        geometryEditor.OnDeleted();
                    }
                    else if (layer.Editor is OverlayEditor editor)
                    {
                        editor.OnDeleted();
                    }
                    break;
            }
            showSurfaceSelections();
        }

        /// <summary>
        /// The editor that draws a guide of the guides slice; null for a guide whose tool has not
        /// come in yet.
        /// </summary>
        private OverlayEditor createGuideEditor(LayerVariables layer)
        {
            switch (layer)
            {
                case DamOverlay dam:
                    dam.OverlayLayers = ProjVars.OverlayLayers;
                    return new DamOverlayEditor(mapper, dam);
                case ControlOverlays.SurfaceSweepTool.SweepSurfaceOverlay sweep:
                    sweep.OverlayLayers = ProjVars.OverlayLayers;
                    return new ControlOverlays.SurfaceSweepTool.SweepSurfaceEditor(mapper, sweep);
                case PointOverlay point:
                    return new PointOverlayEditor(mapper, point);
                case LineOverlay line:
                    return new LineOverlayEditor(mapper, line);
                case CircleOverlay circle:
                    return new CircleOverlayEditor(mapper, circle);
                case StripOverlay strip:
                    return new StripOverlayEditor(mapper, strip);
                case ContourLinesOverlay contours:
                    return new ContourLinesOverlayEditor(mapper, contours);
                case PolylineOverlay polyline:
                    return new PolylineOverlayEditor(mapper, polyline);
                case PolygonOverlay polygon:
                    return new PolygonOverlayEditor(mapper, polygon);
                case ABLinesOverlay abLines:
                    return new ABLinesOverlayEditor(mapper, abLines);
                case ElevationsGridOverlay elevationsGrid:
                    return new ElevationsGridOverlayEditor(mapper, elevationsGrid);
                case SlopesGridOverlay slopesGrid:
                    return new SlopesGridOverlayEditor(mapper, slopesGrid);
                case SlopeIndicator slopeIndicator:
                    return new SlopeIndicatorEditor(mapper, slopeIndicator);
                case ControlFlowPath.FlowPathOverlay flowPaths:
                    return new ControlFlowPath.FlowPathEditor(mapper, flowPaths);
                default:
                    return null;
            }
        }

        private void surface_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var surface = (ElevationLayerVariables)sender;
            if (e.PropertyName == nameof(LayerVariables.IsActive) && surface.IsRealSurface)
                surfacesChanged();
            switch (e.PropertyName)
            {
                case nameof(LayerVariables.IsActive):
                case nameof(LayerVariables.Opacity):
                case nameof(ElevationLayerVariables.ElevationBitmap):
                case nameof(ElevationLayerVariables.GridLayer):
                    if (Dispatcher.CheckAccess())
                        drawSurface(surface);
                    else
                        Dispatcher.BeginInvoke(new Action(() => drawSurface(surface)));
                    break;
            }
        }

        /// <summary>
        /// A surface was shown, hidden, added or removed: a tool still open once the change is done
        /// drops the surfaces it worked from and works again (its Update(true)).
        /// </summary>
        private void surfacesChanged()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var editor in _toolWindows.Values.Select(w => _toolEditors.TryGetValue(w, out var opened) ? (object)opened : (w.DataContext as LayerVariables)?.Editor).ToList())
                    editor?.GetType().GetMethod("Update", new[] { typeof(bool) })?.Invoke(editor, new object[] { true });
            }));
        }

        /// <summary>
        /// Puts the surface's picture on the map at its place in the layer order, or takes it off
        /// while the surface is hidden.
        /// </summary>
        private void drawSurface(ElevationLayerVariables surface)
        {
            if (!_shownLayers.ContainsKey(surface))
                return;
            if (!surface.IsActive || surface.GridLayer?.Grid == null)
            {
                mapper.DeleteRasterLayer(surface.MapperId);
                return;
            }

            var bitmap = surface.ElevationBitmap ?? surface.CreateElevationBitmap(surface.BitmapAltitudeRangeMin, surface.BitmapAltitudeRangeMax);
            if (bitmap == null)
                return;
            mapper.AddRasterData(surface.MapperId, surface.GridLayer.Envelope, bitmap);
            mapper.SetLayerOpacity(surface.MapperId, surface.Opacity / 100.0);
            orderElevationRasters();
        }

        /// <summary>
        /// Stacks the surfaces' pictures as the list orders them, the first surface on top, below
        /// the pictures the tools draw.
        /// </summary>
        private void orderElevationRasters()
        {
            var surfaces = ProjVars?.ElevationLayers;
            if (surfaces == null)
                return;
            // The map draws its raster list from first to last, so the bottom surface goes first.
            int index = 0;
            foreach (var surface in surfaces.OfType<ElevationLayerVariables>().Reverse())
            {
                var raster = mapper.RasterLayers.FirstOrDefault(r => r.LayerName == surface.MapperId);
                if (raster == null)
                    continue;
                var current = mapper.RasterLayers.IndexOf(raster);
                if (current != index)
                    mapper.RasterLayers.Move(current, index);
                index++;
            }
        }

        /// <summary>
        /// Shows the empty map's message while the project holds no layers, whichever collection
        /// changed.
        /// </summary>
        private void refreshHaveLayerFlags(LayerVariablesCollection layers)
        {
            var projVars = ProjVars;
            if (projVars == null)
                return;

            var empty = projVars.AllLayers.Count == 0;
            if (empty && stackPanelEmptyMapMessage.Visibility != Visibility.Visible)
                textBlockQuip.Text = Quips.GetRandomQuip();
            stackPanelEmptyMapMessage.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// The shown layer of the collection nearest the UTM point (distance 0 inside it); null
        /// when none is shown.
        /// </summary>
        private LayerVariables getClosestActiveLayer(LayerVariablesCollection layers, Point utm)
        {
            if (layers == null)
                return null;

            LayerVariables closest = null;
            double closestDistance = double.MaxValue;
            foreach (var layer in layers.Where(l => l.IsActive))
            {
                var distance = layer.GetDistanceTo(utm);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closest = layer;
                }
            }
            return closest;
        }

        #endregion

        #region File menu

        /// <summary>
        /// Offers to save unsaved changes before the project is replaced or closed; false when the
        /// user cancels or the save fails.
        /// </summary>
        private bool confirmReplaceProject()
        {
            var projVars = ProjVars;
            if (projVars == null || !projVars.IsModified)
                return true;

            var answer = MessageBoxHelper.Show(Window.GetWindow(this),
                _("The project has unsaved changes. Do you want to save them first?"),
                _("Unsaved changes"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (answer == MessageBoxResult.Yes)
                return saveProject(projVars);
            return answer == MessageBoxResult.No;
        }

        private void newProject()
        {
            if (!confirmReplaceProject())
                return;
            ProjVars = new ProjectVariables();
        }

        private void openProject()
        {
            if (!confirmReplaceProject())
                return;

            var dialog = new OpenFileDialog
            {
                Filter = _("Project files") + " (*" + PROJECT_FILE_EXTENSION + ")|*" + PROJECT_FILE_EXTENSION,
                DefaultExt = PROJECT_FILE_EXTENSION,
                CheckFileExists = true,
            };
            var lastPath = GlobalSettings?.LastSeenPctgdpPath;
            if (!string.IsNullOrEmpty(lastPath) && Directory.Exists(lastPath))
                dialog.InitialDirectory = lastPath;

            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                return;

            GlobalSettings.LastSeenPctgdpPath = Path.GetDirectoryName(dialog.FileName);
            loadProject(dialog.FileName);
        }

        /// <summary>
        /// Puts the file at the top of the recent files and rebuilds their menu items.
        /// </summary>
        private void addRecentFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return;
            var recent = RecentFiles ?? new List<string>();
            recent.RemoveAll(f => string.Equals(f, fileName, StringComparison.OrdinalIgnoreCase));
            recent.Insert(0, fileName);
            if (recent.Count > MAX_RECENT_FILES)
                recent.RemoveRange(MAX_RECENT_FILES, recent.Count - MAX_RECENT_FILES);
            RecentFiles = recent;
            showRecentFiles();
        }

        /// <summary>
        /// The recent files follow their place (ctrlRecentFileList) in the File menu, numbered.
        /// </summary>
        private void showRecentFiles()
        {
            var items = menuItemFile.Items;
            foreach (var old in items.OfType<MenuItem>().Where(i => i.Tag is RecentFileList).ToList())
            {
                items.Remove(old);
            }

            var place = items.IndexOf(ctrlRecentFileList);
            var recent = RecentFiles ?? new List<string>();
            ctrlRecentFileList.Visibility = recent.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            for (int i = 0; i < recent.Count; i++)
            {
                var fileName = recent[i];
                var item = new MenuItem
                {
                    // The underscore makes the digit the access key; the name's own are doubled.
                    Header = "_" + (i + 1) + " " + Path.GetFileName(fileName).Replace("_", "__"),
                    ToolTip = fileName,
                    Tag = ctrlRecentFileList,
                };
                item.Click += (s, e) =>
                {
                    if (!File.Exists(fileName))
                    {
                        MessageBoxHelper.Show(Window.GetWindow(this), _("The file {0} no longer exists.", fileName), _("Open project"));
                        RecentFiles.Remove(fileName);
                        showRecentFiles();
                        return;
                    }
                    if (confirmReplaceProject())
                        loadProject(fileName);
                };
                items.Insert(place + 1 + i, item);
            }
        }

        private void manageAutoBackupsCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Lists the automatic backups, newest first; the one picked is opened as a new, unsaved
        /// project.
        /// </summary>
        private void manageAutoBackupsCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            var backups = (ProjectVariables.FindBackupFiles() ?? new List<string>())
                .OrderByDescending(File.GetLastWriteTime)
                .ToList();
            if (backups.Count == 0)
            {
                MessageBoxHelper.Show(Window.GetWindow(this), _("There are no automatic backups."), _("Automatic backups"));
                return;
            }

            var names = backups.Select(Path.GetFileName).ToList();
            var window = new WindowSelectSingleItemFromList(names)
            {
                Owner = Window.GetWindow(this),
                SelectionWindowTitle = _("Automatic backups"),
                PromptText = _("A backup of the open project is saved every {0} minutes while it has unsaved changes. Select a backup to open.", AUTO_SAVE_PERIOD / 60),
                ListBoxSelectionMode = SelectionMode.Single,
            };
            if (window.ShowDialog() != true || string.IsNullOrEmpty(window.ListSelection))
                return;

            var backup = backups[names.IndexOf(window.ListSelection)];
            if (!confirmReplaceProject())
                return;
            loadProject(backup);
            // Saving asks for a name, so the backup itself is not overwritten.
            if (ProjVars != null && string.Equals(ProjVars.Filename, backup, StringComparison.OrdinalIgnoreCase))
            {
                ProjVars.Filename = null;
                ProjVars.SetModifiedFlag();
                RecentFiles?.Remove(backup);
                showRecentFiles();
            }
        }

        /// <summary>
        /// Copies layers the user picks from another project file into this project.
        /// </summary>
        private void importLayersFromProject()
        {
            var dialog = new OpenFileDialog
            {
                Filter = _("Project files") + " (*" + PROJECT_FILE_EXTENSION + ")|*" + PROJECT_FILE_EXTENSION,
                DefaultExt = PROJECT_FILE_EXTENSION,
                CheckFileExists = true,
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                return;

            // Loading numbers the other project's layers from 1 again; they get new numbers below.
            var lastId = ProjVars.AllLayers.Select(l => l.Id).DefaultIfEmpty(0).Max();
            ProjectVariables other;
            try
            {
                using (BusyIndicationStatus.Start(_("Opening project")))
                {
                    other = ProjectVariables.Load(dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                IdHandler.ContinueAfter(lastId);
                MessageBoxHelper.Show(Window.GetWindow(this), ex.Message, _("The project could not be opened"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                IdHandler.ContinueAfter(Math.Max(lastId, other.AllLayers.Select(l => l.Id).DefaultIfEmpty(0).Max()));
                var candidates = collectionsOf(other).Zip(collectionsOf(ProjVars), (from, to) => from.Select(l => (layer: l, from, to))).SelectMany(c => c).ToList();
                if (candidates.Count == 0)
                {
                    MessageBoxHelper.Show(Window.GetWindow(this), _("The project holds no layers."), _("Import layers"));
                    return;
                }

                foreach (var (layer, from, to) in pickLayers(candidates, c => c.layer, _("Import layers"), _("Select the layers to copy into this project.")))
                {
                    from.Remove(layer);
                    layer.RenewId();
                    layer.MapperId = null;
                    layer.Editor = null;
                    if (layer is IHasElevationLayers hasElevations)
                        hasElevations.ElevationLayers = ProjVars.ElevationLayers;
                    runAction(new Actions.Layers.AddLayer(to, layer, 0));
                }
            }
            finally
            {
                other.Dispose();
            }
        }

        /// <summary>
        /// The import wizard (a dropped file goes straight to its importer); the layers confirmed in
        /// it are added to the project.
        /// </summary>
        private void importData(string filename = null)
        {
            if (!importAllowed())
                return;

            var owner = Window.GetWindow(this);
            var window = new CtrlGradeDesign.Windows.Import.WindowImportData(this, filename) { Owner = owner };
            if (window.ShowDialog() != true)
                return;
            var actions = CtrlGradeDesign.Windows.Import.ImportToProject.CreateActions(ProjVars, window.Results, window.ImportedLayers, window.GuideMergeOption, owner);
            if (actions == null || actions.Count == 0)
                return;
            foreach (var action in actions)
            {
                runAction(action);
            }
            mapper.ZoomToFullExtent(true);
        }

        private bool importAllowed()
        {
            if (Permissions.CanImport == Permission.ClosedForServiceOrMaintenance)
            {
                MessageBoxHelper.Show(Window.GetWindow(this), _("Importing is not available at the moment."), _("Import"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Files dropped on the layers panel: surfaces (.pcti) and georeferenced images open as new
        /// surfaces; any other file goes to the import wizard's importer for it. A layer row dropped
        /// on another row of its list moves to that row's place.
        /// </summary>
        private void layersTabControl_Drop(object sender, DragEventArgs e)
        {
            var dragged = e.Data.GetAll<LayerVariables>().FirstOrDefault();
            var target = UIHelper.FindAncestor<ControlLayerManagement.LayerItem>(e.OriginalSource as DependencyObject)?.DataContext as LayerVariables;
            var layers = collectionsOf(ProjVars).FirstOrDefault(c => c.Contains(dragged) && c.Contains(target));
            if (layers != null && !ReferenceEquals(dragged, target))
            {
                e.Handled = true;
                runAction(new Actions.Layers.MoveLayer(layers, dragged, layers.IndexOf(target)));
                return;
            }
            if (!(e.Data.GetData(DataFormats.FileDrop) is string[] files) || files.Length == 0 || !importAllowed())
                return;
            e.Handled = true;

            var layerFiles = files.Where(f => string.Equals(Path.GetExtension(f), ".pcti", StringComparison.OrdinalIgnoreCase)
                                              || GeoImageLib.GeoImageFactory.AcceptedImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToArray();
            if (layerFiles.Length > 0)
                openLayerFiles(layerFiles);
            foreach (var file in files.Except(layerFiles))
            {
                if (CtrlGradeDesign.Windows.Import.WindowImportData.ImportFor(CtrlGradeDesign.Windows.Import.WindowImportData.CreateImports(), file) == null)
                    MessageBoxHelper.Show(Window.GetWindow(this), Path.GetFileName(file) + ": " + _("This kind of file can't be imported."), _("Import"));
                else
                    importData(file);
            }
        }

        /// <summary>
        /// Opens surface files (.pcti) and georeferenced images as new surfaces.
        /// </summary>
        private void openLayerFiles(string[] files)
        {
            var projVars = ProjVars;
            using (BusyIndicationStatus.Start(_("Importing")))
            {
                runAction(new Actions.Layers.OpenLayers(projVars.ElevationLayers, files, new int[files.Length], 0, false,
                    projVars.IsUtmZoneDefined ? projVars.UtmZone : -1, projVars.UtmNs));
            }
            mapper.ZoomToFullExtent(true);
        }

        /// <summary>
        /// Prints the map as it is shown.
        /// </summary>
        private void printMap()
        {
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true)
                return;
            var title = string.IsNullOrEmpty(ProjVars?.Filename) ? "TorvoRix" : Path.GetFileNameWithoutExtension(ProjVars.Filename);
            dialog.PrintVisual(mapper, title);
        }

        private void checkboxOptIntoEarlyAccess_Checked(object sender, RoutedEventArgs e)
        {
            GlobalSettings.HasOptedIntoEarlyAccess = checkboxOptIntoEarlyAccess.IsChecked == true;
        }

        private void menuItemExit_Click(object sender, RoutedEventArgs e)
        {
            // The window's closing asks Shutdown, which offers to save.
            Window.GetWindow(this)?.Close();
        }

        #endregion

        #region Edit menu

        private void menuItemEditUnits_Click(object sender, RoutedEventArgs e)
        {
            UnitsSettings ??= new UnitsSettings();
            var window = new WindowEditUnits(UnitsSettings) { Owner = Window.GetWindow(this) };
            window.ShowDialog();
            if (window.Cancelled)
                return;
            applyCachedSettings();
            CacheUtil.SaveCachableValues(this);
        }

        private void menuItemEditColors_Click(object sender, RoutedEventArgs e)
        {
            var window = new WindowEditColors { Owner = Window.GetWindow(this) };
            window.ShowDialog();
            if (window.Cancelled)
                return;

            storeCachedSettings();
            CacheUtil.SaveCachableValues(this);
            // The surfaces are drawn again in the new colours.
            foreach (var surface in ProjVars.ElevationLayers.OfType<ElevationLayerVariables>())
            {
                surface.ElevationBitmap = null;
            }
            foreach (var region in ProjVars.RegionLayers.OfType<RegionLayerVariables>())
            {
                (region.Editor as GeometryEditor2)?.Update();
            }
        }

        /// <summary>
        /// The licence window; the permissions follow what it leaves.
        /// </summary>
        private void menuItemEditCredentials_Click(object sender, RoutedEventArgs e)
        {
            new CredentialsWindow { Owner = Window.GetWindow(this) }.ShowDialog();
            Permissions.SetFor(CredentialsWindow.IsActiveDealerDemo());
        }

        /// <summary>
        /// Lists the script of every action run, undone and redone in this session.
        /// </summary>
        private void menuItemShowActionLog_Click(object sender, RoutedEventArgs e)
        {
            var log = _undoManager.Log.Count == 0 ? new List<string> { _("(no actions yet)") } : _undoManager.Log.ToList();
            WindowListBoxWithButton.Show(Window.GetWindow(this), _("The actions of this session, oldest first:"), _("Action log"), log, MessageBoxButton.OK);
        }

        #endregion

        #region Help menu

        private static void openWebPage(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// A problem report: what the user can copy or send (through the error report window),
        /// with the program's and the project's details.
        /// </summary>
        private void menuReport_Click(object sender, RoutedEventArgs e)
        {
            var details = new StringBuilder();
            details.AppendLine(_("Please describe the problem when you send this report to support."));
            details.AppendLine();
            details.AppendLine("Version: " + InstalledProgramsHelper.GetVersionForDisplay());
            details.AppendLine("Operating system: " + RuntimeInformation.OSDescription);
            details.AppendLine(".NET: " + RuntimeInformation.FrameworkDescription);
            details.AppendLine("Project: " + (ProjVars?.Filename ?? _("(not saved)")));
            details.AppendLine("Layers: " + (ProjVars?.AllLayers.Count ?? 0));
            details.AppendLine();
            details.AppendLine(_("Last actions:"));
            foreach (var line in _undoManager.Log.Reverse().Take(20))
            {
                details.AppendLine("  " + line);
            }

            var report = new ExceptionWindow(details.ToString(), new Exception("Problem report from the Help menu"), _("Report a problem"))
            {
                Owner = Window.GetWindow(this),
            };
            report.ShowDialog();
        }

        private void menuItemFacebookMirolix_Click(object sender, RoutedEventArgs e)
        {
            openWebPage(FACEBOOK_MIROLIX_URL);
        }

        private void menuItemTwitterMirolix_Click(object sender, RoutedEventArgs e)
        {
            openWebPage(TWITTER_MIROLIX_URL);
        }

        private void menuItemHelpTwitterTorvoRix_Click(object sender, RoutedEventArgs e)
        {
            openWebPage(TWITTER_TORVORIX_URL);
        }

        private void twitterTorvoRix_MouseDown(object sender, MouseButtonEventArgs e)
        {
            openWebPage(TWITTER_TORVORIX_URL);
        }

        private void menuItemChangeLog_Click(object sender, RoutedEventArgs e)
        {
            openWebPage(CHANGE_LOG_URL);
        }

        /// <summary>
        /// Shows the installed and the newest version, and offers the update to the newest.
        /// </summary>
        private void menuItemVersionManager_Click(object sender, RoutedEventArgs e)
        {
            if (Permissions.IsVersionManagerEnabled != Permission.Granted)
            {
                MessageBoxHelper.Show(Window.GetWindow(this), _("The version manager needs a full licence."), _("Version manager"));
                return;
            }

            var installed = InstalledProgramsHelper.GetVersionForDisplay();
            var latest = string.IsNullOrEmpty(LatestVersion) ? _("unknown (no update check has answered yet)") : LatestVersion;
            var answer = MessageBoxHelper.Show(Window.GetWindow(this),
                _("Installed version: {0}", installed) + Environment.NewLine +
                _("Newest version: {0}", latest) + Environment.NewLine + Environment.NewLine +
                _("Do you want to update now?"),
                _("Version manager"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Yes)
                RequestOnlineUpdateEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Registers this program, for the current user, as the one that opens project files.
        /// </summary>
        private void menuItemFixFileAssociations_Click(object sender, RoutedEventArgs e)
        {
            var executable = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(executable))
                return;

            try
            {
                using (var extension = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + PROJECT_FILE_EXTENSION))
                {
                    extension.SetValue(string.Empty, PROJECT_PROG_ID);
                }
                using (var progId = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + PROJECT_PROG_ID))
                {
                    progId.SetValue(string.Empty, _("TorvoRix project"));
                    using (var icon = progId.CreateSubKey("DefaultIcon"))
                    {
                        icon.SetValue(string.Empty, "\"" + executable + "\",0");
                    }
                    using (var command = progId.CreateSubKey(@"shell\open\command"))
                    {
                        command.SetValue(string.Empty, "\"" + executable + "\" \"%1\"");
                    }
                }
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
                MessageBoxHelper.Show(Window.GetWindow(this), _("Project files now open with this program."), _("File associations"));
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException)
            {
                Telemetry.TrackException(ex, true);
                MessageBoxHelper.Show(Window.GetWindow(this), ex.Message, _("File associations could not be set"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const int SHCNF_IDLIST = 0;

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        private void menuItemShowDotNetStatus_Click(object sender, RoutedEventArgs e)
        {
            var status = new StringBuilder();
            status.AppendLine(".NET: " + RuntimeInformation.FrameworkDescription);
            status.AppendLine("Runtime version: " + Environment.Version);
            status.AppendLine("Process: " + RuntimeInformation.ProcessArchitecture);
            status.AppendLine("Operating system: " + RuntimeInformation.OSDescription);
            status.AppendLine("Runtime folder: " + RuntimeEnvironment.GetRuntimeDirectory());
            MessageBoxHelper.Show(Window.GetWindow(this), status.ToString(), _(".NET status"));
        }

        private void menuItemHelpAbout_Click(object sender, RoutedEventArgs e)
        {
            new WindowAbout { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void menuItemHelpRemoteSupport_Click(object sender, RoutedEventArgs e)
        {
            new WindowGetSupport_Design { Owner = Window.GetWindow(this), BusyIndicationStatus = BusyIndicationStatus }.Show();
        }

        #endregion

        #region The map: toolbar, cursor read-out

        private void mappertoolbar_ToolClickedEvent(object sender, ToolClickEventArgs e)
        {
            _surfaceSelectionType = null;
            switch (e.Tool)
            {
                case ToolTypes.Arrow:
                    mapper.TypeOfCursor = MappingCursorType.Default;
                    break;
                case ToolTypes.Hand:
                    mapper.TypeOfCursor = MappingCursorType.Pan;
                    break;
                case ToolTypes.Magnifier:
                    mapper.TypeOfCursor = MappingCursorType.Magnifier;
                    break;
                case ToolTypes.MagnifierMinus:
                    mapper.TypeOfCursor = MappingCursorType.MagnifierMinus;
                    break;
                case ToolTypes.Expand:
                    mapper.ZoomToFullExtent(true);
                    break;
                case ToolTypes.Crosshairs:
                    mapper.ShowCrosshairs = !mapper.ShowCrosshairs;
                    break;
                case ToolTypes.FileCapture:
                    var name = string.IsNullOrEmpty(ProjVars?.Filename) ? "Snapshot" : Path.GetFileNameWithoutExtension(ProjVars.Filename);
                    mapper.SaveGeoreferencedSnapShot(name);
                    break;
                case ToolTypes.GoogleEarth:
                    mapper.ExportCurrentViewAsKmz();
                    break;
                case ToolTypes.ToggleLayers:
                    mapper.ToggleLayerWindow();
                    break;
                case ToolTypes.SelectPoints:
                    mapper.TypeOfCursor = MappingCursorType.InspectPoint;
                    break;
                case ToolTypes.Ruler:
                    mapper.TypeOfCursor = MappingCursorType.Ruler;
                    break;
                case ToolTypes.Rotate:
                    // A quarter turn each click; the north arrow turns the other way.
                    mapper.UpHeading = (mapper.UpHeading + 90) % 360;
                    mapper.MapRotation = (360 - mapper.UpHeading) % 360;
                    break;
            }
        }

        private void mapper_OnMouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
            _lastCursorUtm = e.location_Real;
            updateCursorText();
        }

        /// <summary>
        /// Writes the cursor read-out for the last cursor position on the map.
        /// </summary>
        private void updateCursorText()
        {
            if (_lastCursorUtm is not Point utm)
            {
                MapperCursorText = string.Empty;
                return;
            }

            var lines = new List<string>();
            var zone = mapper.UTMZone;
            var hemisphere = mapper.UTMNS;
            var haveZone = CoordsConvert.IsUtmZone(zone);
            if (CursorShowsUtm || (!CursorShowsLatLon && !CursorShowsAllValues))
            {
                lines.Add(string.Format("E {0:F2}  N {1:F2}", utm.X, utm.Y) + (haveZone ? $"  ({zone}{hemisphere})" : string.Empty));
            }
            if (CursorShowsLatLon && haveZone)
            {
                var lonLat = CoordsConvert.ConvertUtmToLl(utm.X, utm.Y, zone, hemisphere);
                lines.Add(string.Format("Lat {0:F7}  Lon {1:F7}", lonLat.Y, lonLat.X));
            }
            if (CursorShowsAllValues && ProjVars != null)
            {
                foreach (var surface in ProjVars.ElevationLayers.OfType<ElevationLayerVariables>().Where(l => l.IsActive))
                {
                    var value = surface.GetElevation(utm);
                    if (value.HasValue)
                        lines.Add($"{surface.DisplayName}: {value.Value:F3}");
                }
            }
            else if (ProjVars != null)
            {
                var top = ProjVars.ElevationLayers.OfType<ElevationLayerVariables>()
                    .Where(l => l.IsActive).Select(l => l.GetElevation(utm)).FirstOrDefault(v => v.HasValue);
                if (top.HasValue)
                    lines.Add(string.Format("Z {0:F3}", top.Value));
            }
            MapperCursorText = string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// A choice of the read-out's context menu (UTM, latitude/longitude, all values).
        /// </summary>
        private void menuItemCursorDisplay_Click(object sender, RoutedEventArgs e)
        {
            CursorShowsUtm = menuItemShowUtm.IsChecked;
            CursorShowsLatLon = menuItemShowLl.IsChecked;
            CursorShowsAllValues = menuItemShowAllCursorValues.IsChecked;
            updateCursorText();
        }

        private void stackPanelMapperCursor_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A double click puts the read-out back in its corner.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
            {
                stackPanelMapperCursor.Margin = new Thickness(4);
                e.Handled = true;
            }
        }

        private void stackPanelMapperCursor_MouseEnter(object sender, MouseEventArgs e)
        {
            stackPanelMapperCursor.Opacity = 1.0;
        }

        private void stackPanelMapperCursor_MouseLeave(object sender, MouseEventArgs e)
        {
            stackPanelMapperCursor.Opacity = 0.85;
        }

        /// <summary>
        /// Starts dragging the read-out over the map.
        /// </summary>
        private void stackPanelMapperCursor_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount > 1)
                return;
            _cursorDragStart = e.GetPosition(gridMapAndLayersPanel);
            _cursorDragStartMargin = stackPanelMapperCursor.Margin;
            stackPanelMapperCursor.CaptureMouse();
            e.Handled = true;
        }

        private void stackPanelMapperCursor_MouseMove(object sender, MouseEventArgs e)
        {
            if (_cursorDragStart is not Point start || !stackPanelMapperCursor.IsMouseCaptured)
                return;

            // The read-out sits at the bottom left, so moving right grows the left margin and
            // moving down shrinks the bottom one.
            var now = e.GetPosition(gridMapAndLayersPanel);
            var left = Math.Max(0, _cursorDragStartMargin.Left + now.X - start.X);
            var bottom = Math.Max(0, _cursorDragStartMargin.Bottom - (now.Y - start.Y));
            stackPanelMapperCursor.Margin = new Thickness(left, _cursorDragStartMargin.Top, _cursorDragStartMargin.Right, bottom);
        }

        private void stackPanelMapperCursor_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;
            _cursorDragStart = null;
            stackPanelMapperCursor.ReleaseMouseCapture();
        }

        /// <summary>
        /// The wheel over the read-out zooms the map, as over the map itself.
        /// </summary>
        private void stackPanelMapperCursor_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_lastCursorUtm is Point utm)
                mapper.ZoomMapWindowIn(utm, e.Delta > 0);
            e.Handled = true;
        }

        #endregion

        #region Layer commands

        private static LayerVariables layerAt(LayerVariablesCollection layers, int index)
        {
            return layers != null && index >= 0 && index < layers.Count ? layers[index] : null;
        }

        /// <summary>
        /// Shows or hides a layer: (layers, index, active, _).
        /// </summary>
        private void layerActivateIndividual_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is Tuple<LayerVariablesCollection, int, bool, bool> args))
                return;
            var layer = layerAt(args.Item1, args.Item2);
            if (layer != null)
                layer.IsActive = args.Item3;
        }

        /// <summary>
        /// Sets a layer's opacity: (layers, index, opacity, dragging, opacity before the drag).
        /// While the slider is dragged the layer follows it directly; the end of the drag is the
        /// one undoable change.
        /// </summary>
        private void layerVisibilitySet_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is Tuple<LayerVariablesCollection, int, double, bool, double?> args))
                return;
            var layer = layerAt(args.Item1, args.Item2);
            if (layer == null)
                return;

            if (args.Item4)
            {
                layer.Opacity = args.Item3;
                return;
            }
            // The action keeps the opacity it finds as the one to go back to.
            if (args.Item5.HasValue)
                layer.Opacity = args.Item5.Value;
            runAction(new Actions.Layers.VisibilityChange(new LayerVariablesCollection { layer }, args.Item3));
        }

        /// <summary>
        /// Renames a layer: (layers, index, name).
        /// </summary>
        private void layerSetDisplayName_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is Tuple<LayerVariablesCollection, int, string> args))
                return;
            var layer = layerAt(args.Item1, args.Item2);
            if (layer != null && !string.IsNullOrWhiteSpace(args.Item3))
                layer.DisplayName = args.Item3.Trim();
        }

        /// <summary>
        /// Selects a layer: (layers, index, selected, add to the selection). Without adding, the
        /// layer becomes the only one selected.
        /// </summary>
        private void layerSelectIndividual_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is Tuple<LayerVariablesCollection, int, bool, bool> args) || layerAt(args.Item1, args.Item2) == null)
                return;
            runAction(new Actions.Layers.SelectIndividualAt(args.Item1, args.Item2, args.Item3, !args.Item4));
        }

        /// <summary>
        /// Deletes a layer: (layers, index).
        /// </summary>
        private void layerDelete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is Tuple<LayerVariablesCollection, int> args) || layerAt(args.Item1, args.Item2) == null)
                return;
            closeToolsOf(args.Item1[args.Item2]);
            runAction(new Actions.Layers.DeleteLayerAt(args.Item1, args.Item2));
        }

        /// <summary>
        /// Deletes several layers: (layers, the layers to delete).
        /// </summary>
        private void layersDelete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is Tuple<LayerVariablesCollection, List<LayerVariables>> args) || args.Item1 == null || args.Item2 == null)
                return;
            var toDelete = args.Item2.Where(args.Item1.Contains).ToArray();
            if (toDelete.Length == 0)
                return;
            foreach (var layer in toDelete)
                closeToolsOf(layer);
            runAction(new Actions.Layers.DeleteLayers(args.Item1, toDelete));
        }

        /// <summary>
        /// Adds a surface a tool made: (new surface, surface it acts on or null, SurfaceOperation,
        /// select, the grid before the change or null). The surface acted on takes the new grid, has
        /// it merged in or its area cleared (and goes when nothing is left); a surface already in
        /// the list was changed in place.
        /// </summary>
        private void layerAddDesignElevation_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer> args) || args.Item1 == null)
                return;

            var surfaces = ProjVars.ElevationLayers;
            var newSurface = args.Item1;
            var target = args.Item2;

            if (target != null && target != newSurface && surfaces.Contains(target))
            {
                // The grid before the change, for its undo, unless the tool gives it.
                var before = args.Item5 ?? target.GetGridState();
                switch ((ControlOverlays.SurfaceDesign.SurfaceOperation)args.Item3)
                {
                    case ControlOverlays.SurfaceDesign.SurfaceOperation.Merge:
                        ElevationLayerVariables.MergeGrids(newSurface, target);
                        break;
                    case ControlOverlays.SurfaceDesign.SurfaceOperation.Clear:
                        if (target.Clear(newSurface))
                        {
                            runAction(new Actions.Surfaces.ChangeGrid(target, before));
                            runAction(new Actions.Layers.DeleteLayer(surfaces, target));
                            return;
                        }
                        break;
                    default:
                        target.GridLayer = newSurface.GridLayer;
                        break;
                }
                target.ElevationBitmap = null;
                runAction(new Actions.Surfaces.ChangeGrid(target, before));
                newSurface = target;
            }
            else if (surfaces.Contains(newSurface))
            {
                // Changed in place: drawn again.
                newSurface.ElevationBitmap = null;
            }
            else if (args.Item3 != (int)ControlOverlays.SurfaceDesign.SurfaceOperation.Clear)
            {
                // A clear with nothing to clear changes nothing.
                runAction(new Actions.Layers.AddLayer(surfaces, newSurface, 0));
            }

            if (args.Item4 && surfaces.Contains(newSurface))
                runAction(new Actions.Layers.SelectIndividual(surfaces, newSurface, true, true));
        }

        /// <summary>
        /// Shows a tab of the layer panel: a LayerTab.
        /// </summary>
        private void changeLayerTabIndex_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is LayerTab tab))
                return;
            switch (tab)
            {
                case LayerTab.Elevation:
                    selectLayerTab("SURFACE");
                    break;
                case LayerTab.Boundaries:
                    selectLayerTab("BOUNDARY");
                    break;
                case LayerTab.Regions:
                    selectLayerTab("REGION");
                    break;
                case LayerTab.Overlays:
                    selectLayerTab("GUIDE");
                    break;
            }
        }

        private ElevationLayerVariables selectedSurface()
        {
            return ProjVars?.ElevationLayers.OfType<ElevationLayerVariables>().FirstOrDefault(l => l.IsSelected && l.GridLayer != null);
        }

        private void canCreateFromSelectedSurface(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = selectedSurface() != null;
        }

        /// <summary>
        /// A boundary around the data of the selected surface.
        /// </summary>
        private void layerCreateBoundaryFromSelected_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var surface = selectedSurface();
            if (surface == null)
                return;
            BoundaryLayerVariables boundary;
            using (BusyIndicationStatus.Start(_("Creating boundary")))
            {
                boundary = new BoundaryLayerVariables(surface) { IsActive = true };
            }
            if (runAction(new Actions.Layers.AddLayer(ProjVars.BoundaryLayers, boundary, 0)))
                selectLayerTab("BOUNDARY");
        }

        /// <summary>
        /// A region around the data of the selected surface.
        /// </summary>
        private void layerCreateRegionFromSelected_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var surface = selectedSurface();
            if (surface == null)
                return;
            bool created;
            using (BusyIndicationStatus.Start(_("Creating region")))
            {
                created = runAction(new Actions.Regions.CreateRegionFromSurface(ProjVars.RegionLayers, surface));
            }
            if (created)
                selectLayerTab("REGION");
        }

        /// <summary>
        /// The region and guide items of the Layers menu, and the surface selection submenu.
        /// </summary>
        private void addLayersMenuItems()
        {
            MenuItem item(string header, Action click, Func<bool> enabled = null)
            {
                var menuItem = new MenuItem { Header = header };
                menuItem.Click += (s, e) => click();
                if (enabled != null)
                    MenuItemLayers.SubmenuOpened += (s, e) => menuItem.IsEnabled = enabled();
                return menuItem;
            }

            var items = MenuItemLayers.Items;
            items.Add(new Separator());
            items.Add(item(_("Create region from selected _boundary"), createRegionFromBoundary,
                () => ProjVars.BoundaryLayers.Any(l => l.IsSelected)));
            items.Add(item(_("_Merge selected regions"), mergeRegions,
                () => ProjVars.RegionLayers.Count(l => l.IsSelected) >= 2));
            items.Add(item(_("_Clean selected regions"), cleanRegions,
                () => ProjVars.RegionLayers.Any(l => l.IsSelected)));
            items.Add(new Separator());

            var selection = new MenuItem { Header = _("_Surface selection") };
            selection.Items.Add(item(_("Select _all"), () => runSurfaceSelection(new Actions.Surfaces.SelectAll(ProjVars.ElevationLayers, false))));
            selection.Items.Add(item(_("Select all including _background"), () => runSurfaceSelection(new Actions.Surfaces.SelectAll(ProjVars.ElevationLayers, true))));
            selection.Items.Add(item(_("Select _none"), () => runSurfaceSelection(new Actions.Surfaces.SelectNone(ProjVars.ElevationLayers))));
            selection.Items.Add(item(_("_Invert selection"), () => runSurfaceSelection(new Actions.Surfaces.SelectInvert(ProjVars.ElevationLayers))));
            selection.Items.Add(item(_("Select field _edge"), () => runSurfaceSelection(new Actions.Surfaces.SelectFieldEdge(ProjVars.ElevationLayers, SELECTION_STEP_CELLS))));
            selection.Items.Add(item(_("_Grow selection"), () => runSurfaceSelection(new Actions.Surfaces.SelectionExpand(ProjVars.ElevationLayers, SELECTION_STEP_CELLS))));
            selection.Items.Add(item(_("S_hrink selection"), () => runSurfaceSelection(new Actions.Surfaces.SelectionContract(ProjVars.ElevationLayers, SELECTION_STEP_CELLS))));
            selection.Items.Add(item(_("_Collapse selection to field"), () => runSurfaceSelection(new Actions.Surfaces.SelectionCollapseToField(ProjVars.ElevationLayers))));
            items.Add(selection);
        }

        private void createRegionFromBoundary()
        {
            foreach (var boundary in ProjVars.BoundaryLayers.OfType<BoundaryLayerVariables>().Where(l => l.IsSelected).ToList())
            {
                runAction(new Actions.Regions.CreateRegionFromBoundary(ProjVars.RegionLayers, boundary));
            }
            selectLayerTab("REGION");
        }

        private void mergeRegions()
        {
            var regions = ProjVars.RegionLayers.OfType<RegionLayerVariables>().Where(l => l.IsSelected).ToArray();
            if (regions.Length < 2)
                return;
            if (!runAction(new Actions.Regions.MergeRegions(ProjVars.RegionLayers, regions, false))
                && MessageBoxHelper.Show(Window.GetWindow(this),
                    _("The regions could not be merged as they are. Merge them anyway, ignoring the geometry errors?"),
                    _("Merge regions"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                runAction(new Actions.Regions.MergeRegions(ProjVars.RegionLayers, regions, true));
            }
        }

        /// <summary>
        /// Removes the vertices of the selected regions that lie in a row with their neighbours.
        /// </summary>
        private void cleanRegions()
        {
            var regions = ProjVars.RegionLayers.OfType<RegionLayerVariables>().Where(l => l.IsSelected).ToArray();
            if (regions.Length == 0)
                return;
            runAction(new Actions.Regions.CleanRegions(ProjVars.RegionLayers, regions, CLEAN_THRESHOLD));
        }

        /// <summary>
        /// Tools > Layer deleter: deletes the layers the user picks from all kinds at once.
        /// </summary>
        private void deleteLayersInBulk()
        {
            if (Permissions.LayerDeleter != Permission.Granted)
            {
                MessageBoxHelper.Show(Window.GetWindow(this), _("The layer deleter needs a full licence."), _("Layer deleter"));
                return;
            }

            var candidates = collectionsOf(ProjVars).SelectMany(c => c.Select(l => (layer: l, collection: c))).ToList();
            if (candidates.Count == 0)
                return;
            foreach (var group in pickLayers(candidates, c => c.layer, _("Layer deleter"), _("Select the layers to delete.")).GroupBy(c => c.collection))
            {
                var layers = group.Select(c => c.layer).ToArray();
                foreach (var layer in layers)
                    closeToolsOf(layer);
                runAction(new Actions.Layers.DeleteLayers(group.Key, layers));
            }
        }

        /// <summary>
        /// The candidates the user picks from a numbered list of their layers; none when cancelled.
        /// </summary>
        private List<T> pickLayers<T>(List<T> candidates, Func<T, LayerVariables> layerOf, string title, string prompt)
        {
            var names = candidates.Select((c, i) => $"{i + 1}. {layerOf(c).TypeAndName}").ToList();
            var window = new WindowSelectSingleItemFromList(names)
            {
                Owner = Window.GetWindow(this),
                SelectionWindowTitle = title,
                PromptText = prompt,
                ListBoxSelectionMode = SelectionMode.Multiple,
                MustSelectAtLeastOne = true,
            };
            if (window.ShowDialog() != true)
                return new List<T>();
            return (window.ListSelections ?? new List<string>()).Select(n => candidates[names.IndexOf(n)]).ToList();
        }

        #endregion

        #region Boundaries and regions

        private void regionInsertVertex_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            insertVertex(e.Parameter as Tuple<LayerVariables, int, int, Point>);
        }

        private void regionDeleteEdge_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is Tuple<GeometryLayerVariables, int, int> args && args.Item1 != null)
                runAction(new Actions.Geometry.DeleteEdge(args.Item1, args.Item2, args.Item3));
        }

        private void regionDeleteVertex_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            deleteVertex(e.Parameter as Tuple<LayerVariables, int>);
        }

        private void regionMoveVertex_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            moveVertex(e.Parameter as Tuple<LayerVariables, int, int, Point, bool, Point>);
        }

        private void insertVertex(Tuple<LayerVariables, int, int, Point> args)
        {
            if (args?.Item1 != null)
                runAction(new Actions.Geometry.InsertVertex(args.Item1, args.Item2, args.Item3, args.Item4.X, args.Item4.Y));
        }

        private void deleteVertex(Tuple<LayerVariables, int> args)
        {
            if (args?.Item1 != null)
                runAction(new Actions.Geometry.DeleteVertex(args.Item1, args.Item2));
        }

        /// <summary>
        /// (layer, vertex, feature, new point, dragging, point before the drag). While dragging the
        /// vertex follows directly; the final move is the undoable one, undone to where the drag
        /// started.
        /// </summary>
        private void moveVertex(Tuple<LayerVariables, int, int, Point, bool, Point> args)
        {
            if (args?.Item1 == null)
                return;
            var action = new Actions.Geometry.MoveVertex(args.Item1, args.Item2, args.Item3, args.Item4.X, args.Item4.Y);
            if (args.Item5)
            {
                action.Execute();
                return;
            }
            action.SetUndoData(args.Item6);
            runAction(action);
        }

        /// <summary>
        /// A cut line drawn by the slice tools: (layer, start, end, simplify). It cuts the shown
        /// regions, boundaries or polygon guides, whichever the tool slices.
        /// </summary>
        private void regionSplit_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is Tuple<LayerVariables, Point, Point, bool> args))
                return;
            var projVars = ProjVars;
            var target = _geometryTarget ?? collectionOf(args.Item1);
            var start = args.Item2;
            var end = args.Item3;

            if (ReferenceEquals(target, projVars.RegionLayers))
            {
                runAction(new Actions.Regions.SplitRegion(target, start.X, start.Y, end.X, end.Y, args.Item4));
            }
            else if (ReferenceEquals(target, projVars.OverlayLayers))
            {
                runAction(new Actions.Overlays.SplitOverlay(target, start.X, start.Y, end.X, end.Y));
            }
            else if (ReferenceEquals(target, projVars.BoundaryLayers))
            {
                foreach (var boundary in target.OfType<BoundaryLayerVariables>().Where(b => b.IsActive).ToList())
                {
                    changeGeometry(boundary, b => b.CutPolygons(start, end, args.Item4));
                }
            }
        }

        /// <summary>
        /// A drawn shape: (layer or null, its points). It becomes a new region or boundary of the
        /// collection the new-geometry tool works on, or joins the given layer.
        /// </summary>
        private void regionAddGeometry_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is Tuple<LayerVariables, Point[]> args) || args.Item2 == null || args.Item2.Length < 3)
                return;
            var projVars = ProjVars;
            var target = collectionOf(args.Item1) ?? _geometryTarget;
            var coordinates = args.Item2.SelectMany(p => new[] { p.X, p.Y }).ToArray();
            var zone = projVars.IsUtmZoneDefined ? projVars.UtmZone : mapper.UTMZone;
            var hemisphere = projVars.IsUtmZoneDefined ? projVars.UtmNs : mapper.UTMNS;

            if (ReferenceEquals(target, projVars.RegionLayers))
            {
                runAction(new Actions.Regions.CreateRegion(target, args.Item1 as RegionLayerVariables, zone, hemisphere, coordinates));
            }
            else if (ReferenceEquals(target, projVars.BoundaryLayers))
            {
                if (args.Item1 is BoundaryLayerVariables boundary)
                {
                    changeGeometry(boundary, b => b.AddBoundary(coordinates, out var result) != null && result == GeometryValidityErrors.None);
                }
                else
                {
                    var newBoundary = BoundaryLayerVariables.Create(args.Item2.ToList());
                    if (newBoundary == null)
                    {
                        MessageBoxHelper.Show(Window.GetWindow(this), GeometryValidityErrors.BoundaryIntersectsItself.getValidationErrorMessage(), _("New boundary"));
                        return;
                    }
                    newBoundary.UtmZone = zone;
                    newBoundary.UtmNs = hemisphere;
                    newBoundary.IsActive = true;
                    runAction(new Actions.Layers.AddLayer(target, newBoundary, 0));
                }
            }
        }

        /// <summary>
        /// Changes a boundary's geometry and records the change (from the geometry before to the
        /// geometry after) as one undoable step; nothing is recorded when it did not change.
        /// </summary>
        private void changeGeometry(BoundaryLayerVariables boundary, Func<BoundaryLayerVariables, bool> change)
        {
            var before = boundary.GetGeometryState();
            if (!change(boundary))
                return;
            runAction(new Actions.Geometry.UpdateGeometryParameters(boundary, before, boundary.GetGeometryState()));
        }

        /// <summary>
        /// The project collection that holds the layer; null when none does.
        /// </summary>
        private LayerVariablesCollection collectionOf(LayerVariables layer)
        {
            if (layer == null || ProjVars == null)
                return null;
            return collectionsOf(ProjVars).FirstOrDefault(c => c.Contains(layer));
        }

        /// <summary>
        /// Cuts along each line of the multi-slice tool: the regions through one undoable step,
        /// each boundary through its own.
        /// </summary>
        private void multiSlice(LayerVariablesCollection layers, List<List<Point>> lines)
        {
            if (lines == null || lines.Count == 0)
                return;
            var cuts = lines.Where(l => l != null && l.Count >= 2).Select(l => (start: l[0], end: l[l.Count - 1])).ToList();
            if (ReferenceEquals(layers, ProjVars.RegionLayers))
            {
                var coordinates = cuts.SelectMany(c => new[] { c.start.X, c.start.Y, c.end.X, c.end.Y }).ToArray();
                runAction(new Actions.Regions.MultiSplitRegion(layers, coordinates));
                return;
            }
            foreach (var boundary in layers.OfType<BoundaryLayerVariables>().Where(b => b.IsActive).ToList())
            {
                changeGeometry(boundary, b =>
                {
                    var changed = false;
                    foreach (var (start, end) in cuts)
                        changed |= b.CutPolygons(start, end, false);
                    return changed;
                });
            }
        }

        /// <summary>
        /// Checks the edit button of the collection (or starts its edit again) so the geometry
        /// editor edits the selected layer.
        /// </summary>
        private void editGeometry(UncheckableRadioButton button, LayerVariablesCollection layers)
        {
            if (button.IsChecked == true)
            {
                closeTool(button);
                startTool(button);
            }
            else
            {
                button.IsChecked = true;
            }
        }

        /// <summary>
        /// Edits the vertices of the selected boundary or region with its geometry editor.
        /// </summary>
        private bool startEditGeometry(ToggleButton button, LayerVariablesCollection layers)
        {
            var layer = layers.OfType<GeometryLayerVariables>().FirstOrDefault(l => l.IsSelected);
            if (layer == null)
            {
                MessageBoxHelper.Show(Window.GetWindow(this), _("Please select the layer to edit."), _("Edit"));
                return false;
            }
            if (!(layer.Editor is GeometryEditor2 editor))
                return false;

            layer.IsActive = true;
            editor.TargetLayersCollection = layers;
            editor.EditMode = GeometryEditor2.EditState.Edit;
            _toolClosers[button] = () => editor.EditMode = GeometryEditor2.EditState.None;
            return true;
        }

        /// <summary>
        /// Draws new boundaries or regions, in the drawing mode the create-tool toggles choose:
        /// point to point with the geometry editor, rectangle, circle or freehand with the map's
        /// area tools.
        /// </summary>
        private bool startNewGeometry(ToggleButton button, LayerVariablesCollection layers)
        {
            _geometryTarget = layers;
            if (buttonCreatePointToPoint.IsChecked == true)
            {
                _drawingEditor = new GeometryEditor2(mapper, null) { TargetLayersCollection = layers };
                _drawingEditor.EditMode = GeometryEditor2.EditState.NewGeometry;
            }
            else
            {
                mapper.TypeOfCursor = buttonCreateRectangle.IsChecked == true ? MappingCursorType.InspectBox
                    : buttonCreateCircle.IsChecked == true ? MappingCursorType.InspectCircle
                    : MappingCursorType.InspectAreaFreehand;
            }
            _toolClosers[button] = stopDrawing;
            return true;
        }

        /// <summary>
        /// Draws cut lines across the shown layers of the collection.
        /// </summary>
        private bool startCut(ToggleButton button, LayerVariablesCollection layers)
        {
            _geometryTarget = layers;
            _drawingEditor = new GeometryEditor2(mapper, null) { TargetLayersCollection = layers };
            _drawingEditor.EditMode = GeometryEditor2.EditState.Cut;
            _toolClosers[button] = stopDrawing;
            return true;
        }

        private void stopDrawing()
        {
            if (_drawingEditor != null)
            {
                _drawingEditor.EditMode = GeometryEditor2.EditState.None;
                _drawingEditor.Clear();
                _drawingEditor = null;
            }
            _geometryTarget = null;
            mapper.Cursor = null;
            mapper.TypeOfCursor = MappingCursorType.Default;
        }

        private IEnumerable<ToggleButton> createToolToggles()
        {
            yield return buttonCreatePointToPoint;
            yield return buttonCreateRectangle;
            yield return buttonCreateCircle;
            yield return buttonCreateFreehand;
        }

        /// <summary>
        /// Shows or hides the choice of drawing mode beside the Draw button.
        /// </summary>
        private void showCreateToolChoice(bool show)
        {
            var visibility = show ? Visibility.Visible : Visibility.Collapsed;
            foreach (var toggle in createToolToggles())
            {
                toggle.Visibility = visibility;
            }
            gridChooseCreateTool.Visibility = visibility;
        }

        /// <summary>
        /// One drawing mode at a time; a new-geometry tool that is on switches to it.
        /// </summary>
        private void createToolToggle_Click(object sender, RoutedEventArgs e)
        {
            foreach (var toggle in createToolToggles())
            {
                toggle.IsChecked = ReferenceEquals(toggle, sender);
            }
            showCreateToolChoice(false);

            foreach (var button in new[] { buttonBoundaryGeometryNew, buttonRegionGeometryNew }.Where(b => b.IsChecked == true))
            {
                closeTool(button);
                startTool(button);
            }
        }

        private void mapper_RectangleAreaSelectedEvent(object sender, MapControl.OnRectangleAreaSelectedEventArgs e)
        {
            var rectangle = e.Rectangle;
            var ring = new List<Point>
            {
                rectangle.TopLeft, rectangle.TopRight, rectangle.BottomRight, rectangle.BottomLeft,
            };
            areaDrawn(ring, e.ModifierKeysKeyDown);
        }

        private void mapper_PolygonAreaSelectedEvent(object sender, MapControl.OnPolygonAreaSelectedEventArgs e)
        {
            areaDrawn(e.Boundary, e.ModifierKeysKeyDown);
        }

        /// <summary>
        /// An area the map's area tools finished: a new boundary or region while a new-geometry
        /// tool draws, otherwise a surface selection while a region-selection command is on.
        /// </summary>
        private void areaDrawn(List<Point> ring, ModifierKeys modifiers)
        {
            if (ring == null || ring.Count < 3)
                return;

            if (_geometryTarget != null && _drawingEditor == null)
            {
                var points = PolygonUtils.NormalizePolygonClockwise(ring.ToList());
                if (points.Count >= 3)
                    Commands.RegionAddGeometry.Execute(Tuple.Create((LayerVariables)null, points.ToArray()), mapper);
                return;
            }

            if (_surfaceSelectionType is SelectionType type)
            {
                var polygon = ring.ToList();
                selectSurfaceArea(selectionTypeFor(type, modifiers), (grid, envelope, cell) => Shapes2DHelper.PolygonMath.PointInPolygon(polygon, cell));
            }
        }

        #endregion

        #region Surface selection

        /// <summary>
        /// A region-selection command: the map's area tool chooses areas of the shown surfaces,
        /// replacing, adding to or removing from their selections (Shift adds, Ctrl removes).
        /// </summary>
        private void startSurfaceSelection(MappingCursorType cursor, object parameter)
        {
            closeActiveTool();
            _surfaceSelectionType = parameter is SelectionType type ? type : SelectionType.Replace;
            mapper.TypeOfCursor = cursor;
        }

        private static SelectionType selectionTypeFor(SelectionType type, ModifierKeys modifiers)
        {
            if (modifiers.HasFlag(ModifierKeys.Shift))
                return SelectionType.Add;
            if (modifiers.HasFlag(ModifierKeys.Control))
                return SelectionType.Subtract;
            return type;
        }

        private void mapper_MagicWandInitialPointSelectedEvent(object sender, MapControl.OnPointPickedEventArgs e)
        {
            if (!(_surfaceSelectionType is SelectionType type))
                return;
            var point = e.location_Real;
            selectSurfaceArea(selectionTypeFor(type, e.ModifierKeysKeyDown), null,
                (grid, envelope, nullValue) => GridHelpers.GetMagicWandBitArray(grid, envelope, nullValue, point, MAGIC_WAND_TOLERANCE, false));
        }

        /// <summary>
        /// Gives each shown surface the cells with data that the area takes in (by cell centre, or
        /// as the mask makes them), combined with its selection as the type says.
        /// </summary>
        private void selectSurfaceArea(SelectionType type, Func<double[,], Rect, Point, bool> inArea,
            Func<double[,], Rect, double, BitArray> mask = null)
        {
            var projVars = ProjVars;
            if (projVars == null)
                return;

            foreach (var surface in projVars.ElevationLayers.OfType<ElevationLayerVariables>().Where(l => l.IsActive && l.GridLayer?.Grid != null))
            {
                var gridLayer = surface.GridLayer;
                var grid = gridLayer.Grid;
                var envelope = gridLayer.Envelope;
                int columns = grid.GetLength(0), rows = grid.GetLength(1);
                var cellSize = gridLayer.PixelSize;

                BitArray area;
                if (mask != null)
                {
                    area = mask(grid, envelope, gridLayer.NullValue);
                }
                else
                {
                    area = new BitArray(columns * rows);
                    for (int row = 0; row < rows; row++)
                    {
                        // Row 0 is the northern row.
                        var y = envelope.Y + envelope.Height - (row + 0.5) * cellSize;
                        for (int col = 0; col < columns; col++)
                        {
                            if (grid[col, row] == gridLayer.NullValue)
                                continue;
                            var centre = new Point(envelope.X + (col + 0.5) * cellSize, y);
                            area[row * columns + col] = inArea(grid, envelope, centre);
                        }
                    }
                }

                var selection = surface.GetSelectionState() ?? new BitArray(columns * rows);
                if (selection.Length != area.Length)
                    selection = new BitArray(area.Length);
                switch (type)
                {
                    case SelectionType.Replace:
                        selection = area;
                        break;
                    case SelectionType.Add:
                        selection.Or(area);
                        break;
                    case SelectionType.Subtract:
                        selection.And(new BitArray(area).Not());
                        break;
                }

                var anySet = false;
                for (int i = 0; i < selection.Length && !anySet; i++)
                    anySet = selection[i];
                surface.Selection = anySet ? selection : null;
            }
            showSurfaceSelections();
        }

        /// <summary>
        /// Runs a surface selection action of the Layers menu.
        /// </summary>
        private void runSurfaceSelection(UndoableAction action)
        {
            runAction(action);
            showSurfaceSelections();
        }

        /// <summary>
        /// Outlines the selected areas of the shown surfaces on the map.
        /// </summary>
        private void showSurfaceSelections()
        {
            var projVars = ProjVars;
            if (projVars == null)
                return;

            var outlines = new List<List<Point>>();
            foreach (var surface in projVars.ElevationLayers.OfType<ElevationLayerVariables>().Where(l => l.IsActive && l.Selection != null && l.GridLayer?.Grid != null))
            {
                var gridLayer = surface.GridLayer;
                outlines.AddRange(GridHelpers.GetBoundariesFromMask(surface.Selection, gridLayer.Envelope,
                    gridLayer.Grid.GetLength(0), gridLayer.Grid.GetLength(1), gridLayer.PixelSize));
            }

            if (outlines.Count > 0)
                mapper.SetSelectionLayer(outlines);
            else if (mapper.SelectionLayerExists())
                mapper.DeleteSelectionLayer();
        }

        #endregion

        #region Guides

        private LayerVariables selectedGuide()
        {
            return ProjVars?.OverlayLayers.FirstOrDefault(l => l.IsSelected);
        }

        /// <summary>
        /// Edits the selected guide (the Edit guide button, the Guides menu and the map's context
        /// menu).
        /// </summary>
        private void editGuide()
        {
            if (selectedGuide() == null)
            {
                MessageBoxHelper.Show(Window.GetWindow(this), _("Please select the guide to edit."), _("Edit guide"));
                return;
            }
            if (buttonOverlayEdit.IsChecked == true)
            {
                closeTool(buttonOverlayEdit);
                startTool(buttonOverlayEdit);
            }
            else
            {
                buttonOverlayEdit.IsChecked = true;
            }
        }

        private bool startEditGuide(ToggleButton button)
        {
            var guide = selectedGuide();
            if (!(guide?.Editor is OverlayEditor editor))
            {
                MessageBoxHelper.Show(Window.GetWindow(this), _("Please select the guide to edit."), _("Edit guide"));
                return false;
            }
            guide.IsActive = true;
            if (_lastContextMenuUtmPosition is Point at)
                editor.OpenFocusLocation = at;
            editor.EditMode = OverlayEditMode.Edit;
            openToolWindow(button, editor);
            _toolClosers[button] = () => editor.EditMode = OverlayEditMode.None;
            return true;
        }

        /// <summary>
        /// A new guide of the guides slice: its data, its editor waiting for the clicks that
        /// place it, and its window.
        /// </summary>
        private bool startNewGuide(ToggleButton button, LayerVariables guide)
        {
            var projVars = ProjVars;
            if (guide is IHasUtmZoneUtmNs located && projVars.IsUtmZoneDefined)
            {
                located.UtmZone = projVars.UtmZone;
                located.UtmNs = projVars.UtmNs;
            }
            if (guide is IHasElevationLayers onSurfaces)
                onSurfaces.ElevationLayers = projVars.ElevationLayers;
            guide.IsActive = true;

            var editor = createGuideEditor(guide);
            if (editor == null)
                return false;
            editor.EditMode = OverlayEditMode.Create;
            _creatingGuideEditor = editor;
            openToolWindow(button, editor);
            _toolClosers[button] = () =>
            {
                if (ReferenceEquals(_creatingGuideEditor, editor))
                    _creatingGuideEditor = null;
                editor.EditMode = OverlayEditMode.None;
                // A guide never placed goes with its tool.
                if (!projVars.OverlayLayers.Contains(guide))
                    editor.Clear();
            };
            return true;
        }

        private void openToolWindow(ToggleButton button, OverlayEditor editor)
        {
            var window = editor.CreateControlWindow();
            editor.ControlWindow = window;
            if (window != null)
            {
                _toolEditors[window] = editor;
                window.Closed += (s, e) => _toolEditors.Remove(window);
                openToolWindow(button, window);
            }
        }

        private void openToolWindow(ToggleButton button, Window window)
        {
            window.Owner = Window.GetWindow(this);
            _toolWindows[button] = window;
            window.Closed += (s, e) =>
            {
                if (_toolWindows.TryGetValue(button, out var open) && ReferenceEquals(open, window))
                {
                    _toolWindows.Remove(button);
                    button.IsChecked = false;
                }
            };
            window.Show();
        }

        /// <summary>
        /// A surface tool: its editor works through its window. A picking tool also takes the
        /// clicks on the map while it is on.
        /// </summary>
        private bool startToolWindow(ToggleButton button, OverlayEditor editor, bool picksOnMap = false)
        {
            if (picksOnMap)
            {
                editor.EditMode = OverlayEditMode.Create;
                _toolClosers[button] = () => editor.EditMode = OverlayEditMode.None;
            }
            openToolWindow(button, editor);
            return true;
        }

        /// <summary>
        /// Combining starts with the shown surfaces, topmost first.
        /// </summary>
        private bool startCombineSurfaces(ToggleButton button)
        {
            var model = new ControlCombineSurfaces.WindowCombineSurfacesModel { MapControl = mapper, ProjVars = ProjVars };
            foreach (var surface in ProjVars.ElevationLayers.OfType<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface))
                model.AddToList(surface);
            openToolWindow(button, new ControlCombineSurfaces.WindowCombineSurfaces(model));
            return true;
        }

        /// <summary>
        /// The cut/fill surface starts with the shown surfaces: the designs in the first list, the
        /// originals in the second (each list takes only its own kind).
        /// </summary>
        private bool startDifferenceSurface(ToggleButton button)
        {
            var window = new ControlDifferenceSurface.WindowDifferenceSurface(new ControlDifferenceSurface.WindowDifferenceSurfaceModel { MapControl = mapper, ElevationLayers = ProjVars.ElevationLayers });
            openToolWindow(button, window);
            var shown = ProjVars.ElevationLayers.OfType<ElevationLayerVariables>().Where(l => l.IsActive).ToList();
            shown.ForEach(l => window.Data.AddToList1(l));
            shown.ForEach(l => window.Data.AddToList2(l));
            return true;
        }

        /// <summary>
        /// Adds a guide a guide editor has placed, through its Create action, and carries on
        /// editing it.
        /// </summary>
        private void addGuide(LayerVariables guide, UndoableAction create)
        {
            if (guide == null || ProjVars.OverlayLayers.Contains(guide))
                return;
            if (!runAction(create))
                return;
            selectLayerTab("GUIDE");
            runAction(new Actions.Layers.SelectIndividual(ProjVars.OverlayLayers, guide, true, true));
            // The tool that placed it goes on editing it.
            if (guide.Editor is OverlayEditor editor && ReferenceEquals(editor, _creatingGuideEditor))
                editor.EditMode = OverlayEditMode.Edit;
        }

        private (int zone, string hemisphere) zoneOf(LayerVariables guide)
        {
            var located = guide as IHasUtmZoneUtmNs;
            return (located?.UtmZone ?? ProjVars.UtmZone, located?.UtmNs ?? ProjVars.UtmNs);
        }

        private static double[] coordinatesOf(IGeometryLayer layer)
        {
            var coordinates = new double[layer.VertexCount * 2];
            for (int i = 0; i < layer.VertexCount; i++)
            {
                var vertex = layer.GetVertex(i);
                coordinates[2 * i] = vertex.X;
                coordinates[2 * i + 1] = vertex.Y;
            }
            return coordinates;
        }

        private void createPoint_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is PointOverlay guide))
                return;
            var first = guide.Items.FirstOrDefault();
            var (zone, hemisphere) = zoneOf(guide);
            addGuide(guide, new Actions.Overlays.CreatePoint(ProjVars.OverlayLayers, first?.Location.X ?? 0, first?.Location.Y ?? 0,
                first?.Value ?? 0, first?.Label, zone, hemisphere) { NewLayer = guide });
        }

        private void deletePoint_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is Tuple<PointOverlay, int> args && args.Item1 != null)
                runAction(new Actions.Overlays.DeletePointAt(ProjVars.OverlayLayers, args.Item1, args.Item2));
        }

        private void createLine_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is LineOverlay guide))
                return;
            var first = guide.Items.FirstOrDefault();
            addGuide(guide, new Actions.Overlays.CreateLine(ProjVars.OverlayLayers, first?.StartPoint.X ?? 0, first?.StartPoint.Y ?? 0,
                first?.EndPoint.X ?? 0, first?.EndPoint.Y ?? 0, first?.Label, first?.ArrowAtStart ?? false, first?.ArrowAtEnd ?? false) { NewLayer = guide });
        }

        private void deleteLine_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is Tuple<LineOverlay, int> args && args.Item1 != null)
                runAction(new Actions.Overlays.DeleteLineAt(ProjVars.OverlayLayers, args.Item1, args.Item2));
        }

        private void createCircle_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is CircleOverlay guide))
                return;
            addGuide(guide, new Actions.Overlays.CreateCircle(ProjVars.OverlayLayers, guide.Center.X, guide.Center.Y,
                guide.RadiusPoint.X, guide.RadiusPoint.Y) { NewLayer = guide });
        }

        private void createStrip_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is StripOverlay guide))
                return;
            addGuide(guide, new Actions.Overlays.CreateStrip(ProjVars.OverlayLayers, guide.Origin.X, guide.Origin.Y,
                guide.Length, guide.Width, guide.Bearing) { NewLayer = guide });
        }

        private void createPolyline_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is PolylineOverlay guide))
                return;
            addGuide(guide, new Actions.Overlays.CreatePolyline(ProjVars.OverlayLayers, coordinatesOf(guide),
                guide.PolylineIndices?.ToArray()) { NewLayer = guide });
        }

        private void createPolygon_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is PolygonOverlay guide))
                return;
            addGuide(guide, new Actions.Overlays.CreatePolygon(ProjVars.OverlayLayers, coordinatesOf(guide)) { NewLayer = guide });
        }

        private void createABLines_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is ABLinesOverlay guide))
                return;
            var (zone, hemisphere) = zoneOf(guide);
            addGuide(guide, new Actions.Overlays.CreateABLines(ProjVars.OverlayLayers, guide.PointAUtm.X, guide.PointAUtm.Y,
                guide.PointBUtm.X, guide.PointBUtm.Y, guide.SwathWidth, guide.AreaLength,
                guide.AreaWidthLeft + guide.AreaWidthRight, zone, hemisphere) { NewLayer = guide });
        }

        private void createElevationsGrid_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is ElevationsGridOverlay guide))
                return;
            addGuide(guide, new Actions.Overlays.CreateElevationsGrid(ProjVars.OverlayLayers, ProjVars.ElevationLayers,
                guide.Center.X, guide.Center.Y, guide.CellSize, guide.Angle, guide.AreaLength, guide.AreaWidth) { NewLayer = guide });
        }

        private void createSlopesGrid_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is SlopesGridOverlay guide))
                return;
            addGuide(guide, new Actions.Overlays.CreateSlopesGrid(ProjVars.OverlayLayers, ProjVars.ElevationLayers,
                guide.Center.X, guide.Center.Y, guide.CellSize, guide.Angle, guide.AreaLength, guide.AreaWidth) { NewLayer = guide });
        }

        private void createContourLines_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is ContourLinesOverlay guide))
                return;
            addGuide(guide, new Actions.Overlays.CreateContourLines(ProjVars.OverlayLayers, ProjVars.ElevationLayers,
                guide.BasePoint.X, guide.BasePoint.Y, guide.StartElevation, guide.VerticalInterval) { NewLayer = guide });
        }

        private void createSlopeIndicator_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is SlopeIndicator guide))
                return;
            var (zone, hemisphere) = zoneOf(guide);
            addGuide(guide, new Actions.Overlays.CreateSlopeIndicator(ProjVars.OverlayLayers, ProjVars.ElevationLayers,
                guide.BasePointUtm.X, guide.BasePointUtm.Y, guide.Heading, guide.AreaSize, zone, hemisphere) { NewLayer = guide });
        }

        private void createFlowPaths_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is ControlFlowPath.FlowPathOverlay guide))
                return;
            addGuide(guide, new Actions.Overlays.CreateFlowPaths(ProjVars.OverlayLayers, ProjVars.ElevationLayers,
                guide.BasePoint.X, guide.BasePoint.Y, guide.SeedPointGridSize) { NewLayer = guide });
        }

        private void overlayMoveVertex_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            moveVertex(e.Parameter as Tuple<LayerVariables, int, int, Point, bool, Point>);
        }

        private void overlayDeleteVertex_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            deleteVertex(e.Parameter as Tuple<LayerVariables, int>);
        }

        private void overlayInsertVertex_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            insertVertex(e.Parameter as Tuple<LayerVariables, int, int, Point>);
        }

        /// <summary>
        /// Adds a vertex at the end of a part: (layer, point, part).
        /// </summary>
        private void overlayAddVertex_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is Tuple<LayerVariables, Point, int> args && args.Item1 != null)
                runAction(new Actions.Geometry.AddVertex(args.Item1, args.Item2.X, args.Item2.Y, args.Item3));
        }

        private void splitPolyline_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is Tuple<PolylineOverlay, int, Point> args && args.Item1 != null)
                runAction(new Actions.Overlays.SplitPolyline(args.Item1, args.Item2, args.Item3));
        }

        private void addPolylinePoint_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is Tuple<PolylineOverlay, Point> args && args.Item1 != null)
                runAction(new Actions.Overlays.AddPolylinePoint(args.Item1, args.Item2));
        }

        /// <summary>
        /// A change an editor has already made to a layer's geometry: (layer, state before, state
        /// after), recorded so it can be undone.
        /// </summary>
        private void updateGeometryParameters_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is Tuple<LayerVariables, GeometryState, GeometryState> args && args.Item1 is IGeometryLayer)
                runAction(new Actions.Geometry.UpdateGeometryParameters(args.Item1, args.Item2, args.Item3));
        }

        #endregion

        #region Profiles, polyline tools and guide import

        /// <summary>
        /// The surface profile (buttonSurfaceProfile): a line over the shown surfaces, along the
        /// first line of the selected guides when they have lines, else across the middle of the
        /// view. Its nodes are dragged on the map; its window charts the elevations and slopes
        /// under it and exports them to CSV.
        /// </summary>
        private bool startSurfaceProfile(ToggleButton button)
        {
            var projVars = ProjVars;
            if (projVars.ElevationLayers.GetActiveRealSurfaces().Count == 0)
            {
                MessageBoxHelper.Show(Window.GetWindow(this), _("Please show a surface to profile."), _("Surface profile"));
                return false;
            }
            var data = new ControlProfile.ProfileData { ElevationLayers = projVars.ElevationLayers, UtmZone = projVars.UtmZone, UtmNs = projVars.UtmNs };
            data.SetLines(mapper, projVars.OverlayLayers.Where(l => l.IsSelected).OfType<IExportToLineworkWithUtmInfo>().ToList());
            var editor = new ControlProfile.ProfileEditor(mapper, data);
            editor.EditMode = OverlayEditMode.Edit;
            openToolWindow(button, editor);
            _toolClosers[button] = () =>
            {
                editor.EditMode = OverlayEditMode.None;
                editor.Clear();
            };
            return true;
        }

        /// <summary>
        /// Tools > Profile creator (ControlProfileCreator): a profile between two points over one
        /// or two of the shown surfaces, with handles on the map.
        /// </summary>
        private void openProfileCreator()
        {
            var surfaces = ProjVars.ElevationLayers.GetActiveRealSurfaces();
            if (surfaces.Count == 0)
            {
                MessageBoxHelper.Show(Window.GetWindow(this), _("Please show a surface to profile."), _("Profile creator"));
                return;
            }
            var rasterStores = new System.Collections.ObjectModel.ObservableCollection<Tuple<string, RasterStore>>(
                surfaces.Select(s => Tuple.Create(s.DisplayName, (RasterStore)s.ToRasterStore())));
            new ControlProfileCreator.WindowProfileControls(mapper, rasterStores)
            {
                Owner = Window.GetWindow(this),
                ShowInTaskbar = true,
                WindowStyle = WindowStyle.ToolWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            }.Show();
        }

        /// <summary>
        /// The Guides menu's tools for the selected polyline guide (offset, to markers, to
        /// polygon), and Tools > Profile creator.
        /// </summary>
        private void addGuideToolMenuItems()
        {
            MenuItem item(string header, Action click)
            {
                var menuItem = new MenuItem { Header = header };
                menuItem.Click += (s, e) => click();
                MenuItemGuides.SubmenuOpened += (s, e) => menuItem.IsEnabled = selectedGuide() is PolylineOverlay;
                return menuItem;
            }

            var items = MenuItemGuides.Items;
            items.Add(new Separator());
            items.Add(item(_("_Offset polyline..."), () => openPolylineTool(polyline =>
                new ControlPolylineOffset.PolylineOffsetEditor(mapper, new ControlPolylineOffset.PolylineOffsetData
                {
                    ProjVars = ProjVars, SourceLayer = polyline, UtmZone = polyline.UtmZone, UtmNs = polyline.UtmNs,
                }))));
            items.Add(item(_("Polyline to _markers..."), () => openPolylineTool(polyline =>
                new ControlPolylineToMarkers.PolylineToMarkersEditor(mapper, new ControlPolylineToMarkers.PolylineToMarkersData
                {
                    ProjVars = ProjVars, SourceLayer = polyline, SelectedSurfaces = ProjVars.ElevationLayers.GetActiveRealSurfaces(),
                    UtmZone = polyline.UtmZone, UtmNs = polyline.UtmNs,
                }))));
            items.Add(item(_("Polyline to _polygon..."), () => openPolylineTool(polyline =>
                new ControlPolylineToPolygon.PolylineToPolygonEditor(mapper, new ControlPolylineToPolygon.PolylineToPolygonData
                {
                    ProjVars = ProjVars, SourceLayer = polyline, UtmZone = polyline.UtmZone, UtmNs = polyline.UtmNs,
                }))));

            var profileCreator = new MenuItem { Header = _("_Profile creator...") };
            profileCreator.Click += (s, e) => openProfileCreator();
            menuItemTools.Items.Add(profileCreator);
        }

        /// <summary>
        /// Opens the window of a polyline tool's editor for the selected polyline guide; the tool
        /// adds its result to the guides on OK.
        /// </summary>
        private void openPolylineTool(Func<PolylineOverlay, OverlayEditor> createEditor)
        {
            if (!(selectedGuide() is PolylineOverlay polyline))
            {
                MessageBoxHelper.Show(Window.GetWindow(this), _("Please select a polyline guide."), _("Guides"));
                return;
            }
            var window = createEditor(polyline).CreateControlWindow();
            window.Owner = Window.GetWindow(this);
            window.ShowDialog();
        }

        /// <summary>
        /// Guides > Import guides (shapefiles) and Import CSV, simplified when "Simplify imported
        /// lines" is ticked.
        /// </summary>
        private void importGuides(bool fromCsv)
        {
            if (GuideImport.Import(Window.GetWindow(this), ProjVars, mapper, fromCsv, checkBoxSimplify.IsChecked == true, BusyIndicationStatus, runAction))
                selectLayerTab("GUIDE");
        }

        #endregion

        #region Tool buttons

        /// <summary>
        /// A tool button was checked: its tool starts. A tool that cannot start (e.g. nothing to
        /// edit is selected) unchecks its button again.
        /// </summary>
        private void onActiveToolChecked(object sender, RoutedEventArgs e)
        {
            if (!(sender is ToggleButton button))
                return;
            _surfaceSelectionType = null;
            if (!startTool(button))
            {
                // Unchecked after this event, so the button's own handling has finished.
                Dispatcher.BeginInvoke(new Action(() => button.IsChecked = false));
            }
        }

        private void onActiveToolUnchecked(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleButton button)
                closeTool(button);
        }

        /// <summary>
        /// Brings back the window of a tool that is on but minimised.
        /// </summary>
        private void activeMinimizedToolWindow(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleButton button && _toolWindows.TryGetValue(button, out var window))
            {
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;
                window.Activate();
            }
        }

        /// <summary>
        /// Starts the tool of the button: the boundary, region and guide tools of the geometry and
        /// guides slices. A tool folder that comes in later adds its own case here.
        /// </summary>
        private bool startTool(ToggleButton button)
        {
            var projVars = ProjVars;
            if (ReferenceEquals(button, buttonBoundaryGeometryNew))
                return startNewGeometry(button, projVars.BoundaryLayers);
            if (ReferenceEquals(button, buttonRegionGeometryNew))
                return startNewGeometry(button, projVars.RegionLayers);
            if (ReferenceEquals(button, buttonBoundaryGeometryEdit))
                return startEditGeometry(button, projVars.BoundaryLayers);
            if (ReferenceEquals(button, buttonRegionGeometryEdit))
                return startEditGeometry(button, projVars.RegionLayers);
            if (ReferenceEquals(button, buttonBoundarySlice))
                return startCut(button, projVars.BoundaryLayers);
            if (ReferenceEquals(button, buttonRegionSlice))
                return startCut(button, projVars.RegionLayers);
            if (ReferenceEquals(button, buttonPolygonSlice))
                return startCut(button, projVars.OverlayLayers);
            if (ReferenceEquals(button, buttonOverlayEdit))
                return startEditGuide(button);
            if (ReferenceEquals(button, buttonOverlayPointNew))
                return startNewGuide(button, new PointOverlay());
            if (ReferenceEquals(button, buttonOverlayLineNew))
                return startNewGuide(button, new LineOverlay());
            if (ReferenceEquals(button, buttonOverlayCircleNew))
                return startNewGuide(button, new CircleOverlay());
            if (ReferenceEquals(button, buttonOverlayStripNew))
                return startNewGuide(button, new StripOverlay());
            if (ReferenceEquals(button, buttonOverlayPolylineNew))
                return startNewGuide(button, new PolylineOverlay());
            if (ReferenceEquals(button, buttonOverlayPolygonNew))
                return startNewGuide(button, new PolygonOverlay());
            if (ReferenceEquals(button, buttonOverlayABLinesNew))
                return startNewGuide(button, new ABLinesOverlay());
            if (ReferenceEquals(button, buttonOverlayElevationsGridNew))
                return startNewGuide(button, new ElevationsGridOverlay());
            if (ReferenceEquals(button, buttonOverlaySlopesGridNew))
                return startNewGuide(button, new SlopesGridOverlay());
            if (ReferenceEquals(button, buttonOverlayContoursNew))
                return startNewGuide(button, new ContourLinesOverlay());
            if (ReferenceEquals(button, buttonSlopeIndicatorNew))
                return startNewGuide(button, new SlopeIndicator());
            if (ReferenceEquals(button, buttonSurfaceProfile))
                return startSurfaceProfile(button);
            if (ReferenceEquals(button, buttonExportControlFile))
                return startExportControlFile(button);
            if (ReferenceEquals(button, buttonCreateCombinationSurface))
                return startCombineSurfaces(button);
            if (ReferenceEquals(button, buttonCreateDifferenceSurface))
                return startDifferenceSurface(button);
            if (ReferenceEquals(button, buttonDesignSurfaceStats))
                return startToolWindow(button, new ControlDesignSurfaceStats.DesignSurfaceStatsEditor(mapper, new ControlDesignSurfaceStats.DesignSurfaceStatistics { ProjVars = projVars }), true);
            if (ReferenceEquals(button, buttonExpandSurface))
                return startToolWindow(button, new ControlExpandLayers.ExpandLayerEditor(mapper, new ControlExpandLayers.ExpandLayerData { ProjVars = projVars }));
            if (ReferenceEquals(button, buttonShiftSurface))
                return startToolWindow(button, new ShiftLayerEditor(mapper, new ShiftLayerData { Elevations = projVars.ElevationLayers }));
            if (ReferenceEquals(button, buttonResampleSurface))
                return startToolWindow(button, new ControlResampleLayers.ResampleLayerEditor(mapper, new ControlResampleLayers.ResampleLayerData { ProjVars = projVars }));
            if (ReferenceEquals(button, buttonRegionBlending))
                return startToolWindow(button, new ControlRegionBlending.RegionBlendingEditor(mapper, new ControlRegionBlending.RegionBlendingData { ProjVars = projVars }), true);
            if (ReferenceEquals(button, buttonAnalyzeHauls))
                return startToolWindow(button, new ControlOverlays.HaulsTool.HaulsEditor(mapper, new ControlOverlays.HaulsTool.HaulsData { ProjVars = projVars }));
            if (ReferenceEquals(button, buttonLandscapeChange))
                return startToolWindow(button, new ControlLandscapeChange.LandscapeChangeEditor(mapper, new ControlLandscapeChange.LandscapeChangeData { ProjVars = projVars }));
            if (ReferenceEquals(button, buttonWettingFront))
                return startToolWindow(button, new ControlWettingFront.WettingFrontEditor(mapper, new ControlWettingFront.WettingFrontData { ProjVars = projVars }));
            if (ReferenceEquals(button, buttonWheelTracksNew))
                return startToolWindow(button, new ControlWheelTracks.WheelTracksEditor(mapper, new ControlWheelTracks.WheelTracksData { ProjVars = projVars }));
            if (ReferenceEquals(button, buttonAspect))
                return startToolWindow(button, new ControlAspect.AspectEditor(mapper, new ControlAspect.AspectData { ProjVars = projVars }));
            if (ReferenceEquals(button, buttonSlope))
                return startToolWindow(button, new ControlSlope.SlopeEditor(mapper, new ControlSlope.SlopeData { ProjVars = projVars }));
            if (ReferenceEquals(button, buttonDirectionalSlope))
                return startToolWindow(button, new ControlDirectionalSlope.DirectionalSlopeEditor(mapper, new ControlDirectionalSlope.DirectionalSlopeData { ProjVars = projVars }));
            if (ReferenceEquals(button, buttonAccumulateFlow))
                return startToolWindow(button, new ControlAccumulatedFlow.AccumulatedFlowEditor(mapper, new ControlAccumulatedFlow.AccumulatedFlowData { ProjVars = projVars }));
            if (ReferenceEquals(button, buttonWetnessIndex))
                return startToolWindow(button, new ControlWetnessIndex.WetnessIndexEditor(mapper, new ControlWetnessIndex.WetnessIndexData { ProjVars = projVars }));
            if (ReferenceEquals(button, buttonWatersheds))
                return startToolWindow(button, new ControlWatersheds.WatershedsEditor(mapper, new ControlWatersheds.WatershedsData { ProjVars = projVars }));
            if (ReferenceEquals(button, buttonDepressions))
                return startToolWindow(button, new ControlDepressions.DepressionsEditor(mapper, new ControlDepressions.DepressionsData { ProjVars = projVars }), true);
            if (ReferenceEquals(button, buttonDepressionsFill))
                return startToolWindow(button, new ControlDepressionsFill.DepressionsFillEditor(mapper, new ControlDepressionsFill.DepressionsFillData { ProjVars = projVars }));
            if (ReferenceEquals(button, buttonDepressionsBreach))
                return startToolWindow(button, new ControlDepressionsBreach.DepressionsBreachEditor(mapper, new ControlDepressionsBreach.DepressionsBreachData { ProjVars = projVars }));
            if (ReferenceEquals(button, buttonDirectionalDepressions))
                return startToolWindow(button, new ControlDirectionalDepressions.DirectionalDepressionsEditor(mapper, new ControlDirectionalDepressions.DirectionalDepressionsData { ProjVars = projVars }));
            if (ReferenceEquals(button, buttonFlowPathsNew))
                return startNewGuide(button, new ControlFlowPath.FlowPathOverlay());
            if (ReferenceEquals(button, buttonCreatePlaneOfBestFit))
                return startToolWindow(button, new ControlOverlays.SurfaceDesign.PlaneOfBestFitEditor(mapper, new ControlOverlays.SurfaceDesign.PlaneOfBestFitData
                {
                    Elevations = projVars.ElevationLayers, Boundaries = projVars.BoundaryLayers, Regions = projVars.RegionLayers,
                    Overlays = projVars.OverlayLayers, UtmZone = projVars.UtmZone, UtmNs = projVars.UtmNs,
                }), true);
            if (ReferenceEquals(button, buttonTransformSurface))
                return startToolWindow(button, new ControlTransformSurface.TransformSurfaceEditor(mapper, new ControlTransformSurface.SurfaceTransform { ProjVars = projVars, UtmZone = projVars.UtmZone, UtmNs = projVars.UtmNs }), true);
            if (ReferenceEquals(button, buttonWarpSurface))
                return startToolWindow(button, new ControlWarpSurface.WarpSurfaceEditor(mapper, new ControlWarpSurface.SurfaceWarp { ProjVars = projVars, UtmZone = projVars.UtmZone, UtmNs = projVars.UtmNs }), true);
            if (ReferenceEquals(button, buttonBustGilgais))
                return startToolWindow(button, new ControlBustGilgais.BustGilgaisEditor(mapper, new ControlBustGilgais.BustGilgaisData { ProjVars = projVars }));
            if (ReferenceEquals(button, buttonOverlayDam))
                return startDam(button);
            if (ReferenceEquals(button, buttonCreateSweepSurface))
                return startSweepSurface(button);
            if (ReferenceEquals(button, buttonCreateAutodrains))
                return startAutodrains(button);
            if (ReferenceEquals(button, buttonCreateContourBanks2))
                return startContourBanks(button);
            return true;
        }

        /// <summary>
        /// Stops the button's tool and closes its window.
        /// </summary>
        private void closeTool(ToggleButton button)
        {
            if (_toolClosers.TryGetValue(button, out var close))
            {
                _toolClosers.Remove(button);
                close();
            }
            if (_toolWindows.TryGetValue(button, out var window))
            {
                _toolWindows.Remove(button);
                window.Close();
            }
        }

        /// <summary>
        /// Stops every tool that is on and unchecks its button.
        /// </summary>
        private void closeActiveTool()
        {
            foreach (var button in _toolClosers.Keys.Concat(_toolWindows.Keys).Distinct().ToList())
            {
                closeTool(button);
                button.IsChecked = false;
            }
            _surfaceSelectionType = null;
        }

        /// <summary>
        /// Stops the tools that work on the layer, before it is deleted.
        /// </summary>
        private void closeToolsOf(LayerVariables layer)
        {
            if (layer?.Editor is GeometryEditor2 geometryEditor && geometryEditor.EditMode != GeometryEditor2.EditState.None
                || layer?.Editor is OverlayEditor overlayEditor && overlayEditor.EditMode != OverlayEditMode.None)
            {
                closeActiveTool();
            }
        }

        #endregion

        #region Drainage design tools

        /// <summary>
        /// A new dam, drawn on the map as a polygon; once placed (CreateDam) its window asks for
        /// the kind of dam and designs it.
        /// </summary>
        private bool startDam(ToggleButton button)
        {
            if (_toolWindows.ContainsKey(button))
                return true;
            var projVars = ProjVars;
            var dam = new DamOverlay { IsActive = true, IsTemporaryLayer = true, ElevationLayers = projVars.ElevationLayers, OverlayLayers = projVars.OverlayLayers };
            if (projVars.IsUtmZoneDefined)
            {
                dam.UtmZone = projVars.UtmZone;
                dam.UtmNs = projVars.UtmNs;
            }
            var editor = new DamOverlayEditor(mapper, dam);
            editor.EditMode = OverlayEditMode.Create;
            _creatingGuideEditor = editor;
            Action close = null;
            _toolClosers[button] = close = () =>
            {
                // The Dam Creator may refuse to close; then its window and the tool stay on, while
                // the project is still the tool's. A project opened or started meanwhile (the
                // closer runs before it replaces this one) asks the window to close once more and
                // stops the tool.
                if (_toolWindows.TryGetValue(button, out var open) && open is WindowDamTypeSelector selector && !selector.TryCloseControl())
                {
                    _toolWindows.Remove(button);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!ReferenceEquals(ProjVars, projVars))
                        {
                            selector.TryCloseControl();
                            close();
                            return;
                        }
                        _toolWindows[button] = selector;
                        _toolClosers[button] = close;
                        button.IsChecked = true;
                    }));
                    return;
                }
                if (ReferenceEquals(_creatingGuideEditor, editor))
                    _creatingGuideEditor = null;
                editor.EditMode = OverlayEditMode.None;
                if (!projVars.OverlayLayers.Contains(dam))
                    editor.Clear();
            };
            return true;
        }

        private void createDam_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is DamOverlay dam))
                return;
            var (zone, hemisphere) = zoneOf(dam);
            addGuide(dam, new Actions.Overlays.CreateDam(ProjVars.OverlayLayers, coordinatesOf(dam), zone, hemisphere) { NewLayer = dam });
            if (dam.Editor is DamOverlayEditor editor && buttonOverlayDam.IsChecked == true && !_toolWindows.ContainsKey(buttonOverlayDam))
                openToolWindow(buttonOverlayDam, editor);
        }

        /// <summary>
        /// The sweep surface tool (drains and banks) on the first shown surface, with one line to
        /// draw; or on the design autodrains handed on.
        /// </summary>
        private bool startSweepSurface(ToggleButton button)
        {
            var projVars = ProjVars;
            var surface = projVars.ElevationLayers.GetActiveRealSurfaces().FirstOrDefault();
            if (surface == null)
            {
                MessageBoxHelper.Show(Window.GetWindow(this), _("Please show a surface to design on."), ControlLayerManagement.Naming.SweepTool);
                return false;
            }
            var sweep = _sweepSurfaceToOpen ?? new ControlOverlays.SurfaceSweepTool.SweepSurfaceOverlay();
            _sweepSurfaceToOpen = null;
            sweep.IsActive = true;
            sweep.ElevationLayers = projVars.ElevationLayers;
            sweep.OverlayLayers = projVars.OverlayLayers;
            if (projVars.IsUtmZoneDefined)
            {
                sweep.UtmZone = projVars.UtmZone;
                sweep.UtmNs = projVars.UtmNs;
            }
            if (sweep.SelectedSurface == null)
                sweep.SelectedSurface = surface;
            if (sweep.SweepLines.Count == 0)
                sweep.AddSweepLine();
            var editor = sweep.Editor as ControlOverlays.SurfaceSweepTool.SweepSurfaceEditor ?? new ControlOverlays.SurfaceSweepTool.SweepSurfaceEditor(mapper, sweep);
            editor.EditMode = OverlayEditMode.Edit;
            var window = editor.CreateControlWindow();
            editor.ControlWindow = window;
            openToolWindow(button, window);
            _toolClosers[button] = () => editor.EditMode = OverlayEditMode.None;
            return true;
        }

        private ControlOverlays.SurfaceSweepTool.SweepSurfaceOverlay _sweepSurfaceToOpen;

        /// <summary>
        /// Autodrains on the shown surfaces; what its window makes of them goes on as guides, or
        /// into the sweep surface tool.
        /// </summary>
        private bool startAutodrains(ToggleButton button)
        {
            var projVars = ProjVars;
            if (projVars.ElevationLayers.GetActiveRealSurfaces().Count == 0)
            {
                MessageBoxHelper.Show(Window.GetWindow(this), _("Please show a surface to find drains on."), _("Autodrains"));
                return false;
            }
            var data = new ControlOverlays.AutodrainsTool.AutodrainsData(projVars.ElevationLayers, projVars.OverlayLayers, BusyIndicationStatus) { IsActive = true };
            var editor = new ControlOverlays.AutodrainsTool.AutodrainsEditor(mapper, data);
            editor.EditMode = OverlayEditMode.Edit;
            var window = editor.CreateControlWindow();
            window.Closed += (s, e) =>
            {
                var result = data.ResultLayer;
                data.Dispose();
                Dispatcher.BeginInvoke(new Action(() => takeAutodrainsResult(result)));
            };
            openToolWindow(button, window);
            _toolClosers[button] = () => editor.EditMode = OverlayEditMode.None;
            return true;
        }

        private void takeAutodrainsResult(LayerVariables result)
        {
            var projVars = ProjVars;
            if (result is ControlOverlays.SurfaceSweepTool.SweepSurfaceOverlay sweep)
            {
                _sweepSurfaceToOpen = sweep;
                buttonCreateSweepSurface.IsChecked = true;
            }
            else if (result is PolylineOverlay guides && guides.VertexCount > 1)
            {
                if (projVars.IsUtmZoneDefined)
                {
                    guides.UtmZone = projVars.UtmZone;
                    guides.UtmNs = projVars.UtmNs;
                }
                guides.IsActive = true;
                runAction(new Actions.Overlays.CreatePolyline(projVars.OverlayLayers, coordinatesOf(guides), guides.PolylineIndices?.ToArray()) { NewLayer = guides });
                selectLayerTab("GUIDE");
            }
        }

        /// <summary>
        /// The contour banks tool: a new design on the first shown surface, or the one kept with
        /// the selected guide.
        /// </summary>
        private bool startContourBanks(ToggleButton button)
        {
            var projVars = ProjVars;
            var surface = projVars.ElevationLayers.GetActiveRealSurfaces().FirstOrDefault();
            if (surface == null)
            {
                MessageBoxHelper.Show(Window.GetWindow(this), _("Please show a surface to design on."), _("Contour banks"));
                return false;
            }
            var data = (selectedGuide() as PolylineOverlay)?.HackyContoursOverlay as ControlOverlays.ContoursTool.ContourModels.ContourBankData
                ?? new ControlOverlays.ContoursTool.ContourModels.ContourBankData { UtmZone = projVars.IsUtmZoneDefined ? projVars.UtmZone : mapper.UTMZone, UtmNs = projVars.UtmNs };
            data.IsActive = true;
            data.ElevationLayers = projVars.ElevationLayers;
            data.OverlayLayers = projVars.OverlayLayers;
            if (data.SelectedSurface == null)
                data.SelectedSurface = data.FindSurfaceUnderStartLines() ?? surface;
            var editor = data.Editor as ContourBankEditor ?? new ContourBankEditor(mapper, data);
            editor.EditMode = OverlayEditMode.Edit;
            var window = editor.CreateControlWindow();
            editor.ControlWindow = window;
            openToolWindow(button, window);
            _toolClosers[button] = () => editor.EditMode = OverlayEditMode.None;
            return true;
        }

        #endregion

        #region Settings kept between sessions

        /// <summary>
        /// Puts the remembered colours and units in force.
        /// </summary>
        private void applyCachedSettings()
        {
            var colors = ColorSettings ?? new ColorSettings();
            ColorSchemeSettings.Instance.CutFillColorScheme = colors.CutFillColor;
            ColorSchemeSettings.Instance.SurfaceColorSchemeV2 = colors.SurfaceColorSchemeV2;
            ColorSchemeSettings.Instance.ZeroCutFillRange = colors.ZeroCutFillRange;
            ColorSchemeSettings.Instance.RegionLineColor = colors.RegionLineColor;

            var units = UnitsSettings ?? new UnitsSettings();
            Units.AreaType = units.AreaType;
            Units.LengthType = units.LengthType;
            Units.VolumeType = units.VolumeType;
            Units.WaterDepthType = units.WaterDepthType;
            Units.IrrigationVolumeType = units.IrrigationVolumeType;

            showRecentFiles();
        }

        /// <summary>
        /// Takes the colours and units in force into the values remembered.
        /// </summary>
        private void storeCachedSettings()
        {
            ColorSettings = new ColorSettings
            {
                CutFillColor = ColorSchemeSettings.Instance.CutFillColorScheme,
                SurfaceColorSchemeV2 = ColorSchemeSettings.Instance.SurfaceColorSchemeV2,
                ZeroCutFillRange = ColorSchemeSettings.Instance.ZeroCutFillRange,
                RegionLineColor = ColorSchemeSettings.Instance.RegionLineColor,
            };
            UnitsSettings ??= new UnitsSettings();
            UnitsSettings.AreaType = Units.AreaType;
            UnitsSettings.LengthType = Units.LengthType;
            UnitsSettings.VolumeType = Units.VolumeType;
            UnitsSettings.WaterDepthType = Units.WaterDepthType;
            UnitsSettings.IrrigationVolumeType = Units.IrrigationVolumeType;
        }

        #endregion
    }
}
