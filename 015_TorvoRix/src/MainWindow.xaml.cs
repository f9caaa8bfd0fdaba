/*
 * Checks for, downloads and applies application updates through Squirrel and reports progress and
 * results either in a busy indicator or in a self-clearing status line. The constructor registers
 * Squirrel install, update and uninstall hooks, wires events of the embedded design control, and
 * hands a shared closing token to the system profile. On load, the window sets its title, runs a
 * background version check and queues a project file passed on the command line. The flags
 * _isUpdating, _isCheckingForUpdates, _isClosing and _hasUpdated are shared between the check, the
 * update and the closing handlers so they don't overlap or leave an update half applied.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows;
using CommonWindows.HelperCode;
using Squirrel;

namespace TorvoRix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : NotifyableWindow
    {
        private const string userFriendlyUpdateUrl = @"https://updates.vendor.example/T3D+Installer.exe";
        public static readonly DependencyProperty SettingsProperty = DependencyProperty.Register(nameof(Settings), typeof(GlobalProperties), typeof(MainWindow));
        public GlobalProperties Settings
        {
            get { return (GlobalProperties)GetValue(SettingsProperty); }
            set { SetValue(SettingsProperty, value); }
        }

        private bool _isUpdating, _isCheckingForUpdates, _isClosing, _hasUpdated;
        private DispatcherTimer _versionCheckTextTimer;
        private string _versionCheckText;
        /// <summary>
        /// Static, so a single source serves every window instance; its token is given to the
        /// system profile in the constructor and cancelled in onClosed.
        /// </summary>
        private static readonly System.Threading.CancellationTokenSource _closingCancellationSource = new System.Threading.CancellationTokenSource();
        public string VersionCheckText
        {
            get => _versionCheckText;
            // Any change to a non-null message (re)starts a 10-second timer whose tick sets the
            // text back to null, so each message is shown for a full 10 seconds from its latest
            // change; setting null does not restart the timer.
            set
            {
                // ReSharper disable once ExplicitCallerInfoArgument
                if (setValue(ref _versionCheckText, value, nameof(VersionCheckText)))
                {
                    if (value != null)
                    {
                        if (_versionCheckTextTimer == null)
                        {
                            _versionCheckTextTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
                            _versionCheckTextTimer.Tick += (sender, args) =>
                            {
                                VersionCheckText = null;
                                _versionCheckTextTimer.Stop();
                            };
                        }

                        // Stopping before starting resets the countdown, so a second message 8
                        // seconds after the first still gets its own 10 seconds.
                        _versionCheckTextTimer.Stop();
                        _versionCheckTextTimer.Start();
                    }
                }
            }
        }

        private bool _hasOptedIntoEarlyAccess => controlGradeDesign.GlobalSettings.HasOptedIntoEarlyAccess;
        /// <summary>
        /// Read on every access, so toggling early access switches the release channel for the next
        /// check or update without restarting.
        /// </summary>
        private string _updateUrl => "https://updates.vendor.example/TorvoRix+/" + (_hasOptedIntoEarlyAccess ? "Preview" : "Prod");

        public MainWindow()
        {
            // Squirrel callback on update to append a shortcut in the parent folder
            // since the installer creates it but it doesn't get appended after post-update
            try
            {
                using (var mgr = new UpdateManager(""))
                {
                    // Squirrel runs these callbacks when the process is launched for install,
                    // update or uninstall events; the shortcut is recreated after each update.
                    SquirrelAwareApp.HandleEvents(
                        onInitialInstall: v =>
                        {
                            mgr.CreateShortcutForThisExe();
                        },
                        onAppUpdate: v =>
                        {
                            mgr.CreateShortcutForThisExe();
                        },
                            onAppObsoleted: null,
                        onAppUninstall: v =>
                        {

                            mgr.RemoveShortcutForThisExe();

                            // Write license 'killing' to disk
                            Telemetry.Info("Deleting license file as part of uninstalling");
                            try
                            {
                                // Uninstall resets the stored license to its default expiry and
                                // clears its domain, then writes it back, so the license is marked
                                // released on disk.
                                var unlockDetails = ControlGradeDesign.Windows.CredentialsWindow.loadCredentialsFromDisk();
                                unlockDetails.LicenseExpiry = UnlockDetailsSnapshot.DEFAULTLICENSEEXPIRY;
                                unlockDetails.Domain = null;
                                ControlGradeDesign.Windows.CredentialsWindow.SaveCredentialsToDisk(unlockDetails);
                            }
                            catch (Exception exe)
                            {
                                // A license release error may arrive directly or wrapped once as
                                // the inner exception; its message is preferred, otherwise the
                                // outer message is shown.
                                var e = exe as LicenseReleaseException ?? exe.InnerException as LicenseReleaseException;
                                if (e != null)
                                    MessageBoxHelper.Show(e.Message, "", MessageBoxButton.OK, MessageBoxImage.None);
                                else
                                    MessageBoxHelper.Show(exe.Message, "", MessageBoxButton.OK, MessageBoxImage.None);
                            }
                        },
                            onFirstRun: null);
                }
            }
            catch (Exception e)
            {
                // A failure in the Squirrel setup is only logged so the window still initialises.
                Telemetry.TrackException(e);
            }

            InitializeComponent();

            Loaded += mainWindow_Loaded;
            Closing += onClosing;
            Closed += onClosed;

            // Either a new file name or a changed project type rebuilds the title.
            controlGradeDesign.OnProjectFilenameChangedEvent += (s, e) => setTitle();
            controlGradeDesign.OnProjectTypeChangedEvent += (s, e) => setTitle();

            // Updates asked for from the design control run as user-requested, so progress goes to
            // the busy indicator and results to a message box.
            controlGradeDesign.RequestOnlineUpdateEvent += (s, e) => UpdateApp(isUserRequested: true);

            // Bindings in the window resolve against this instance, e.g. to VersionCheckText and
            // Settings.
            DataContext = this;

            //just double check that there is a Data directory, and that the last grower farm and field exist
            string lastDataDir = @"C:\VA_Data\";
            var gblProps = GlobalProperties.Instance;
            // Only when the data directory exists are the data path and the last grower, farm and
            // field reset to these defaults.
            if (System.IO.Directory.Exists(lastDataDir))
            {
                gblProps.VADataPath = lastDataDir;
                gblProps.LastGrower = "Grower";
                gblProps.LastFarm = "Farm";
                gblProps.LastField = "All fields";
            }

            Settings = GlobalProperties.Instance;
            UnlockLib.HelperCode.SystemProfile.ClosingCancellationToken = _closingCancellationSource.Token;
        }

        private void mainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            setTitle();

            //check the enviroment to ensure that it is at the correct version
            //this could happen in the networked environment where the Data files are shared
            EnvironmentalUtil.checkEnviromentalVersion();

            // Started without awaiting so loading isn't held up; results appear later through
            // VersionCheckText.
            OnlineVersionCheck();

            // Process active file associations
            var files = App.StartupArguments?.Where(a => a.EndsWith(".pctgdp") && a?.StartsWith("--squirrel") == false);
            if (files != null && files.Any())
            {
                var filestoProcess = files.First();
                controlGradeDesign.ProjectToLoadOnBoot = filestoProcess;
            }
        }

        /// <summary>
        /// Background check: an unreachable update host ends it silently. With auto-update on, it
        /// hands off to UpdateApp as a background update; otherwise it only looks for releases and
        /// reports the newest version.
        /// </summary>
        public async Task OnlineVersionCheck()
        {
            if (WebHelpers.CanReachWebSite(new Uri(_updateUrl).DnsSafeHost) == false)
            {
                //no connection so just drop out
                return;
            }

            try
            {
                // Guards against overlapping with an update or another check; both cases only set
                // a status message.
                if (_isUpdating)
                {
                    VersionCheckText = "Error: We are already updating";
                    return;
                }
                else if (_isCheckingForUpdates)
                {
                    VersionCheckText = "Unable to check for updates as this is already being done (it is done automatically at program start.) Try again in a moment";
                    return;
                }

                _isCheckingForUpdates = true;
                using (var mgr = new UpdateManager(_updateUrl))
                {

                    if (controlGradeDesign.GlobalSettings.ShouldAutoUpdate)
                    {
                        await UpdateApp(false);
                        return;
                    }

                    try
                    {
                        var updateManager = await mgr.CheckForUpdate();

                        // Several releases can be pending, so the highest version is the one
                        // reported, e.g. 2.1 over 2.0.
                        var latestReleaseToApply = updateManager.ReleasesToApply.OrderByDescending(x => x.Version).FirstOrDefault();

                        if (latestReleaseToApply != null)
                        {
                            var version = latestReleaseToApply.Version.Version;
                            controlGradeDesign.LatestVersion = InstalledProgramsHelper.GetVersionForDisplay(version);
                            VersionCheckText = $"New version available for download :: {InstalledProgramsHelper.GetVersionForDisplay(version)}";
                        }
                        else
                        {
                            VersionCheckText = "No new versions are currently available";
                        }
                    }
                    catch (System.Threading.AbandonedMutexException)
                    {
                        // An abandoned lock while the window is closing is expected and swallowed;
                        // at any other time it is rethrown to the outer handler.
                        if (!_isClosing)
                            throw;
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                        VersionCheckText = "Unable to check online for updates. Internet down?";    //this is debug info because this can be slow on machines with out an internet connection
                    }
                    catch (Exception exe)
                    {
                        CommonLib.Telemetry.TrackException(exe);
                        VersionCheckText = "Unable to check online for updates. Internet down?";    //this is debug info because this can be slow on machines with out an internet connection
                    }
                }
            }
            catch (System.Net.WebException exe)
            {
                VersionCheckText = "An error occurred downloading updates (" + exe.Message + "). It might be that an AntiVirus package is preventing us. \n";
            }
            catch (Exception exe)
            {
                // Squirrel's lock failure is recognised only by its message text, and shown as an
                // update already in progress rather than logged.
                if (exe.Message == "Couldn't acquire lock, is another instance running" || exe.Message.Contains("Couldn't acquire lock"))
                {
                    VersionCheckText = "Unable to check for updates as there is already an update in progress.\n";
                }
                else
                {
                    CommonLib.Telemetry.TrackException(exe);
                    VersionCheckText = "An error when checking for updates (" + exe.Message + ")";
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns, so a later check isn't
                // blocked by a stale flag.
                _isCheckingForUpdates = false;
            }
        }

        /// <summary>
        /// Shows results in a message box when user-requested, otherwise in VersionCheckText. On an
        /// unexpected error it retries once with ignoreDeltaUpdates set, so the second attempt
        /// fetches full packages instead of deltas.
        /// </summary>
        public async Task UpdateApp(bool isUserRequested = true, bool ignoreDeltaUpdates = false)
        {
            string outcome = null;

            // _isUpdating is only true while releases are being applied, so this branch catches a
            // background apply still running.
            if (_isUpdating)
                outcome = "There's already an update happening in the background due to auto-updating. The next time you restart you should have the latest version";
            else
            {
                if (CommonLib.HelperCode.WebHelpers.CheckOnlineProperly() == false)
                {
                    MessageBox.Show("There is no Internet connection. Please connect before proceeding.");
                    return;
                }
                var busy = controlGradeDesign.BusyIndicationStatus;

                // Routes progress either to the busy indicator or to the status line, e.g.
                // "Downloading updates: 50%".
                void UpdateStatus(string status, int percent)
                {
                    if (isUserRequested)
                    {
                        busy.BusyIndicatorProgressValue = percent;
                        busy.BusyIndicatorText = status;
                    }
                    else
                    {
                        VersionCheckText = status + string.Format(": {0}%", percent);
                    }
                }

                try
                {
                    if (isUserRequested)
                        busy.Start("Checking for updates");

                    using (var mgr = new UpdateManager(_updateUrl))
                    {
                        // Progress is scaled into one bar: checking takes 0–25, downloading 25–75
                        // and applying 75–100. A download at 50% gives 25 + 50/2 = 50; integer
                        // division drops fractions, so a check at 3% shows 0.
                        var updates = await mgr.CheckForUpdate(ignoreDeltaUpdates, x => UpdateStatus("Checking for updates", x / 4));
                        // A close started during the check stops the update before anything is
                        // downloaded or applied.
                        if (_isClosing)
                            return;

                        if (updates.ReleasesToApply.Any())
                        {
                            await mgr.DownloadReleases(updates.ReleasesToApply, x => UpdateStatus("Downloading updates", 25 + (x / 2)));
                            busy.BusyIndicatorText = "Installing";
                            // Set just around ApplyReleases so onClosing refuses to close while
                            // files are being replaced.
                            _isUpdating = true;
                            await mgr.ApplyReleases(updates, x => UpdateStatus("Updating", 75 + (x / 4)));
                            _isUpdating = false;

                            outcome = $"New version downloaded. Will be applied after the next close/restart.";
                            // Remembered so a later check that finds nothing new tells the user a
                            // restart is still needed.
                            _hasUpdated = true;
                        }
                        else
                        {
                            outcome = "You're on the latest version - " + InstalledProgramsHelper.GetVersionForDisplay(null);
                            if (_hasUpdated) outcome = "There's already a new version waiting to be applied. Restart SOLRORA Design to finish updating.";
                        }
                    }
                }
                catch (System.Net.WebException exe)
                {
                    outcome = $"An error occurred downloading updates ({exe.Message}). It might be that an AntiVirus package is preventing us. \nIf this persists, try going to {userFriendlyUpdateUrl} to get the latest stable version";
                }
                catch (System.IO.IOException exe)
                {
                    outcome = $"An error occurred applying updates ({exe.Message}). It might be that an AntiVirus package is preventing us, or it could be that there's another SOLRORA Design running. \nIf this persists, try going to {userFriendlyUpdateUrl} to get the latest version";
                }
                catch (UnauthorizedAccessException exe)
                {
                    outcome = $"An error occurred applying updates ({exe.Message}). It's likely a file permission issue. Please try reinstalling or contact support. \nIf this persists, try going to {userFriendlyUpdateUrl} to get the latest version";
                }
                catch (Exception exe)
                {
                    if (exe.Message == "Couldn't acquire lock, is another instance running" || exe.Message.Contains("Couldn't acquire lock"))
                    {
                        outcome = $"There is already an update in progress. Perhaps you have auto-updates checked or there's another instance of SOLRORA Design running.\nIf this persists, try going to {userFriendlyUpdateUrl} to get the latest version";
                    }
                    else
                    {
                        CommonLib.Telemetry.TrackException(exe);
                        // The first unexpected failure triggers a single retry with full packages;
                        // because the retry passes ignoreDeltaUpdates as true, a second failure
                        // falls through to the message below.
                        if (!ignoreDeltaUpdates)
                        {
                            _isUpdating = false;
                            await UpdateApp(isUserRequested, !ignoreDeltaUpdates);
                            return;
                        }
                        outcome = $"An error occurred downloading and installing updates ({exe.Message}). \nIf this persists, try going to {userFriendlyUpdateUrl} to get the latest version";
                    }
                }
                finally
                {
                    // Runs even on the early return after closing and after the retry, resetting
                    // the busy indicator and the update flag.
                    busy.FinishAndResetCancelled();
                    _isUpdating = false;
                }
            }

            if (outcome != null)
            {
                if (isUserRequested)
                {
                    // Only failure messages carry the installer link, so this is how a failure is
                    // told apart from success and the user is offered the download page.
                    if (outcome.Contains(userFriendlyUpdateUrl))
                    {
                        if (MessageBox.Show(this, outcome + "\n\nClick yes to open a browser and download the installer", "Update failed", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
                        {
                            // Shell execute is needed so the link opens in the default browser.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(userFriendlyUpdateUrl) { UseShellExecute = true });
                        }
                    }
                    else
                    {
                        MessageBox.Show(this, outcome);
                    }
                }
                else VersionCheckText = outcome;
            }
        }

        /// <summary>
        /// The design control must agree to shut down first; then closing is refused while releases
        /// are being applied. _isClosing is set only once both pass, and the update and version
        /// check read it.
        /// </summary>
        private async void onClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            if (!await controlGradeDesign.Shutdown())
            {
                args.Cancel = true;
                return;
            }

            if (_isUpdating)
            {
                args.Cancel = true;
                MessageBox.Show(this, "We can't close yet as we are in the process of updating. Closing now might break SOLRORA Design.");
                return;
            }
            _isClosing = true;
        }
        private void onClosed(object sender, EventArgs args)
        {
            // Cancels work holding the shared token before the whole application is shut down.
            _closingCancellationSource.Cancel();
            Application.Current.Shutdown();
        }

        private void setTitle()
        {
            // Each part falls back to empty when there is no project; e.g. a modified, read-only
            // project gives "… * [ReadOnly]" after the versioned file name.
            var filename = (controlGradeDesign.ProjVars == null) || (controlGradeDesign.ProjVars.Filename == null) ? string.Empty : controlGradeDesign.ProjVars.Filename;
            var isModified = controlGradeDesign.ProjVars == null ? string.Empty : controlGradeDesign.ProjVars.IsModified ? "*" : string.Empty;
            var isReadonly = controlGradeDesign.ProjVars == null ? string.Empty : controlGradeDesign.ProjVars.IsReadOnly ? " [ReadOnly]" : string.Empty;
            Title = $"{InstalledProgramsHelper.GetVersionForTitle(filename, true)} {isModified}{isReadonly}";
        }
    }
}
