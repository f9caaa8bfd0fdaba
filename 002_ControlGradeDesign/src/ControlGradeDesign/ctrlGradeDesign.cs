using CommonLib;
using CommonLib.HelperCode;
using ControlGradeDesign.HelperCode;
using ControlGradeDesign.Windows;
using GradeDesignProjectVariables;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using static NGettext.Wpf.Translation;

namespace ControlGradeDesign
{
    /// <summary>
    /// The main screen: holds the open project, the user's settings and the licence's permissions.
    /// </summary>
    public partial class ctrlGradeDesign : CommonWindows.HelperCode.NotifyableUserControl, CommonLib.HelperCode.ICacheable
    {
        private const string PROJECT_FILE_FILTER = "*.pctgdp";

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

            // The layer types a project file may hold, for the project's XML serialiser.
            ProjectVariables.ExtraTypes = new[] { typeof(ControlLayerManagement.Models.ElevationLayerVariables), typeof(ControlLayerManagement.Models.BoundaryLayerVariables), typeof(ControlLayerManagement.Models.RegionLayerVariables) };

            GlobalSettings = loadGlobalSettings();
            // Demonstration limits apply until the licence has been checked once the screen is shown.
            Permissions = new Permissions(dealerDemoMode: true);
            ProjVars = new ProjectVariables();

            CacheUtil.PopulateFromCache(this);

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
                    previous.PropertyChanged -= projVars_PropertyChanged;
                _projVars = value;
                if (value != null)
                    value.PropertyChanged += projVars_PropertyChanged;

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
            var projVars = ProjVars;
            if (projVars != null && projVars.IsModified)
            {
                var answer = MessageBoxHelper.Show(Window.GetWindow(this),
                    _("The project has unsaved changes. Do you want to save them before closing?"),
                    _("Unsaved changes"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

                if (answer == MessageBoxResult.Yes)
                {
                    if (!saveProject(projVars))
                        return Task.FromResult(false);
                }
                else if (answer != MessageBoxResult.No)
                {
                    return Task.FromResult(false);
                }
            }

            saveGlobalSettings();
            CacheUtil.SaveCachableValues(this);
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
                MessageBoxHelper.Show(Window.GetWindow(this), ex.Message, _("The project could not be opened"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ProjVars = loaded;
        }

        /// <summary>
        /// Saves the project to its file. A project never saved, or whose file is read-only, is
        /// saved under a name the user picks. Returns false when no name is picked or the save fails.
        /// </summary>
        private bool saveProject(ProjectVariables projVars)
        {
            var fileName = projVars.Filename;
            if (string.IsNullOrEmpty(fileName) || projVars.IsReadOnly)
            {
                var dialog = new SaveFileDialog
                {
                    Filter = _("Project files") + " (" + PROJECT_FILE_FILTER + ")|" + PROJECT_FILE_FILTER,
                    DefaultExt = ".pctgdp",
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
    }
}
