/*
 * Collects client, farm, field, profile, target system and curve type, then writes guidance lines
 * and/or point labels through RCD_Curve_Export. Output goes to a chosen folder, to a zip file, or
 * to a temporary upload folder. The constructors validate the paths and UTM zone before
 * InitializeComponent, and the Loaded handler makes the window its own DataContext so the XAML
 * binds to the dependency properties below. OkCommand and OkRallaRiaCommand both funnel into
 * exportCurvesAsync: the first saves locally and sets IsOkayClicked, the second exports into
 * GlobalProperties.CurverUploadTempFolder and sets IsUploadClicked. When only point labels are
 * supplied, PointLabelOnlyExport switches the path picker to a zip save dialog, and the export is
 * zipped into that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.Models;
using CommonWindows.HelperCode;
using ImportExportLib;
using MapLib;
using Microsoft.Win32;
using NGettext.Wpf;
using Ookii.Dialogs.Wpf;
using Xceed.Wpf.Toolkit;

namespace JdEicHelpers
{
    /// <summary>
    /// Interaction logic for WindowExportCurve.xaml
    /// </summary>
    public partial class WindowExportCurve : WindowBase, IHasUTMZoneUTMNS
    {
        /// <summary>
        /// Declared but never assigned here; only OkCommand and OkRallaRiaCommand are bound in the
        /// XAML.
        /// </summary>
        public static RoutedUICommand OpenRallaRiaFieldOperation;
        /// <summary>
        /// Local save command; okCommandCanExecute enables it only when the target path and the
        /// names pass its checks.
        /// </summary>
        public static RoutedUICommand OkCommand = new RoutedUICommand("OkCommand", "OkCommand", typeof(WindowExportCurve));
        /// <summary>
        /// Upload command; it does not need RcdPath because the export is written to the temporary
        /// upload folder instead.
        /// </summary>
        public static RoutedUICommand OkRallaRiaCommand = new RoutedUICommand("OkRallaRiaCommand", "OkRallaRiaCommand", typeof(WindowExportCurve));
        /// <summary>
        /// Holds a folder path for normal exports, or a zip file path when PointLabelOnlyExport is
        /// true.
        /// </summary>
        public static readonly DependencyProperty RcdPathProperty = DependencyProperty.Register("RcdPath", typeof(string), typeof(WindowExportCurve), new PropertyMetadata(string.Empty));
        /// <summary>
        /// Registered under the name "PointLabelOnlyExport", so bindings must use that name rather
        /// than the field's name.
        /// </summary>
        public static readonly DependencyProperty PointLabelExportProperty = DependencyProperty.Register("PointLabelOnlyExport", typeof(bool), typeof(WindowExportCurve), new PropertyMetadata(false));
        /// <summary>
        /// The "Default ..." values stay in place whenever the constructor receives a blank client,
        /// farm or field.
        /// </summary>
        public static readonly DependencyProperty ClientProperty = DependencyProperty.Register("Client", typeof(string), typeof(WindowExportCurve), new PropertyMetadata("Default Client"));
        public static readonly DependencyProperty FarmProperty = DependencyProperty.Register("Farm", typeof(string), typeof(WindowExportCurve), new PropertyMetadata("Default Farm"));
        public static readonly DependencyProperty FieldProperty = DependencyProperty.Register("Field", typeof(string), typeof(WindowExportCurve), new PropertyMetadata("Default Field"));
        /// <summary>
        /// The AB default is always overwritten in the constructor with the first entry of
        /// AllowedCurveTypes.
        /// </summary>
        public static readonly DependencyProperty CurveTypeProperty = DependencyProperty.Register("CurveType", typeof(CurveTypes), typeof(WindowExportCurve), new FrameworkPropertyMetadata(CurveTypes.AB));
        public static readonly DependencyProperty IsUploadingSelectedProperty = DependencyProperty.Register("IsUploadingSelected", typeof(bool), typeof(WindowExportCurve), new PropertyMetadata(false));
        /// <summary>
        /// Result flags for the two export routes; both are reset to false when the window loads.
        /// </summary>
        public static readonly DependencyProperty IsOkayClickedProperty = DependencyProperty.Register("IsOkayClicked", typeof(bool), typeof(WindowExportCurve), new PropertyMetadata(false));
        public static readonly DependencyProperty IsUploadClickedProperty = DependencyProperty.Register("IsUploadClicked", typeof(bool), typeof(WindowExportCurve), new PropertyMetadata(false));
        /// <summary>
        /// Null by default, but the constructor always assigns a non-empty list, which is also
        /// passed to the exporter.
        /// </summary>
        public static readonly DependencyProperty AllowedCurveTypesProperty = DependencyProperty.Register("AllowedCurveTypes", typeof(List<CurveTypes>), typeof(WindowExportCurve), new PropertyMetadata(null));
        public static readonly DependencyProperty CanChangeCurveTypeProperty = DependencyProperty.Register("CanChangeCurveType", typeof(bool), typeof(WindowExportCurve), new PropertyMetadata(false));
        /// <summary>
        /// The default list is a single instance held by the metadata, so every window that does
        /// not set SystemTypes reads the same list object.
        /// </summary>
        public static readonly DependencyProperty SystemTypesProperty = DependencyProperty.Register("SystemTypes", typeof(List<SystemType>), typeof(WindowExportCurve),
            new PropertyMetadata(new List<SystemType> {SystemType.JohnDoe20, SystemType.JohnDoe21, SystemType.RallaRia}));
        public static readonly DependencyProperty SystemTypeProperty = DependencyProperty.Register("SystemType", typeof(SystemType), typeof(WindowExportCurve), new PropertyMetadata(SystemType.RallaRia));
        public static readonly DependencyProperty ProfileProperty = DependencyProperty.Register("Profile", typeof(string), typeof(WindowExportCurve), new PropertyMetadata("Default_Profile"));

        /// <summary>
        /// Convenience overload that wraps one path in an array and defers all validation to the
        /// main constructor.
        /// </summary>
        public WindowExportCurve(string client, string farm, string field, LineworkPath path, int utmZone, string utmNS,
            List<CurveTypes> allowableCurveTypes = null, IEnumerable<PointLabel> pointLabels = null)
            : this(client, farm, field, new[] { path }, utmZone, utmNS, allowableCurveTypes, pointLabels)
        {
        }

        /// <summary>
        /// Validates its input before building the UI, so an invalid zone or path set throws before
        /// InitializeComponent runs and no window is shown.
        /// </summary>
        public WindowExportCurve(string client, string farm, string field, IEnumerable<LineworkPath> paths, int utmZone, string utmNS,
            List<CurveTypes> allowableCurveTypes = null, IEnumerable<PointLabel> pointLabels = null)
        {
            // A null or whitespace argument leaves the registered default name in place.
            if (!string.IsNullOrWhiteSpace(client))
                    Client = client;
            if (!string.IsNullOrWhiteSpace(farm))
                    Farm = farm;
            if (!string.IsNullOrWhiteSpace(field))
                    Field = field;

            // Rejects any zone that IsUtmZone does not accept, before any other state is set.
            UTMZone = utmZone.IsUtmZone()?utmZone:throw new ArgumentOutOfRangeException("Unknown UTM zone");
            UTMNS = utmNS;
            // Drops paths whose Path is null or empty. Where is lazy, so Paths later re-runs this
            // filter over the caller's sequence each time it is enumerated.
            paths = paths.Where(p => p.Path?.Count > 0);
            // Passes if at least one non-empty path or one point label exists. For example, zero
            // paths with three labels passes, and zero of both throws.
            if (paths?.Any() != true && pointLabels?.Any() != true)
                    throw new ArgumentOutOfRangeException("The guidance line paths must contain at least 1 valid path");
            // Each surviving path needs two or more points. A one-point path therefore throws
            // here, while an empty path was already filtered out above.
            foreach (var i in paths?.Select(p => p.Path))
                if (i == null || !i.CountIsGreaterOrEqualTo(2))
                    throw new ArgumentOutOfRangeException("The guidance line path must contain at least 2 valid and distinct waypoints");

            // Set before InitializeComponent so the values are in place when the XAML is built.
            PointLabels = pointLabels;
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Paths = paths;
            // An empty or null list falls back to the five standard curve types.
            if(allowableCurveTypes != null && allowableCurveTypes.Count > 0)
                AllowedCurveTypes = allowableCurveTypes;
            else
                AllowedCurveTypes = new List<CurveTypes> { CurveTypes.AB, CurveTypes.WideCurve, CurveTypes.Contour, CurveTypes.TramCenter, CurveTypes.TramRight };
            // Selects the first allowed type, for example AB with the fallback list.
            CurveType = AllowedCurveTypes.FirstOrDefault();

            // True only when labels exist and no valid path survived the filter. This switches the
            // dialog to label-only mode and changes its title.
            PointLabelOnlyExport = pointLabels != null && pointLabels.Any() && (paths?.Any() != true);
            if(PointLabelOnlyExport)
                Title = "Export point labels".Translate();
            // Deferred to Loaded so the DataContext and flag resets happen once the window is
            // shown.
            Loaded += windowExportCurve_Loaded;
        }

        //This is needed to disable minimizable option of the window, which is caused by setting resizemode="NoResize"
        //https://stackoverflow.com/questions/10255066/c-sharp-wpf-window-is-resizable-even-when-win32-overlapped-and-resizeable-stylin
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var helper = new System.Windows.Interop.WindowInteropHelper(this);
            // The window handle exists only from OnSourceInitialized onward; masking with
            // ~WS_MINIMIZEBOX clears just that style bit and keeps all the others.
            var value = GetWindowLong(helper.Handle, GWL_STYLE);
            SetWindowLong(helper.Handle, GWL_STYLE, (int)(value & ~WS_MINIMIZEBOX));
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        /// <summary>
        /// Win32 index for the window style value read and written by GetWindowLong and
        /// SetWindowLong.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_MINIMIZEBOX = 0x00020000;

        private void windowExportCurve_Loaded(object sender, RoutedEventArgs e)
        {
            // Makes the XAML bindings resolve against this window's own dependency properties.
            DataContext = this;
            // Resets the results on load, so a cancelled or failed export leaves both flags false.
            IsOkayClicked = false;
            IsUploadClicked = false;
        }

        public string RcdPath
        {
            get
            {
                return (string)GetValue(RcdPathProperty);
            }
            set
            {
                SetValue(RcdPathProperty, value);
            }
        }

        public bool PointLabelOnlyExport
        {
            get { return (bool)GetValue(PointLabelExportProperty); }
            set { SetValue(PointLabelExportProperty, value); }
        }

        public string Client
        {
            get
            {
                return (string)GetValue(ClientProperty);
            }
            set
            {
                SetValue(ClientProperty, value);
            }
        }

        public string Farm
        {
            get
            {
                return (string)GetValue(FarmProperty);
            }
            set
            {
                SetValue(FarmProperty, value);
            }
        }

        public string Field
        {
            get
            {
                return (string)GetValue(FieldProperty);
            }
            set
            {
                SetValue(FieldProperty, value);
            }
        }

        public CurveTypes CurveType
        {
            get
            {
                return (CurveTypes)GetValue(CurveTypeProperty);
            }
            set
            {
                SetValue(CurveTypeProperty, value);
            }
        }

        public bool IsUploadingSelected
        {
            get
            {
                return (bool)GetValue(IsUploadingSelectedProperty);
            }
            set
            {
                SetValue(IsUploadingSelectedProperty, value);
            }
        }

        public bool IsOkayClicked
        {
            get
            {
                return (bool)GetValue(IsOkayClickedProperty);
            }
            set
            {
                SetValue(IsOkayClickedProperty, value);
            }
        }

        public bool IsUploadClicked
        {
            get
            {
                return (bool)GetValue(IsUploadClickedProperty);
            }
            set
            {
                SetValue(IsUploadClickedProperty, value);
            }
        }

        public List<CurveTypes> AllowedCurveTypes
        {
            get { return (List<CurveTypes>)GetValue(AllowedCurveTypesProperty); }
            set { SetValue(AllowedCurveTypesProperty, value); }
        }

        public bool CanChangeCurveType
        {
            get { return (bool)GetValue(CanChangeCurveTypeProperty); }
            set { SetValue(CanChangeCurveTypeProperty, value); }
        }

        public IEnumerable<PointLabel> PointLabels { get; set; }
        public IEnumerable<LineworkPath> Paths { get; set; }

        public List<SystemType> SystemTypes
        {
            get { return (List<SystemType>)GetValue(SystemTypesProperty); }
            set { SetValue(SystemTypesProperty, value); }
        }

        public SystemType SystemType
        {
            get { return (SystemType)GetValue(SystemTypeProperty); }
            set { SetValue(SystemTypeProperty, value); }
        }

        public string Profile
        {
            get { return (string)GetValue(ProfileProperty); }
            set { SetValue(ProfileProperty, value); }
        }

        public int UTMZone { get; private set; }
        public string UTMNS { get; private set; }
        /// <summary>
        /// Label-only exports pick a zip file, defaulting to Flags.zip; other exports pick a
        /// folder. Cancelling either dialog leaves RcdPath unchanged.
        /// </summary>
        private void buttonSelectRcdPath_Click(object sender, RoutedEventArgs e)
        {
            if (PointLabelOnlyExport)
            {
                var fileName = "Flags.zip";
                var saveFileDialog = new SaveFileDialog() {
                    FileName = fileName,
                    Filter = "Zip files (*.zip)|*.zip",
                    AddExtension = true,
                    FilterIndex = 1,
                    RestoreDirectory = true,
                    OverwritePrompt = true
                };

                // ShowDialog returns bool?, so only an explicit true stores the chosen file.
                if (saveFileDialog.ShowDialog(this) == true)
                    RcdPath = saveFileDialog.FileName;
            }
            else
            {
                VistaFolderBrowserDialog vistaFolderBrowserDialog = new VistaFolderBrowserDialog();
                if (vistaFolderBrowserDialog.ShowDialog() == true)
                    RcdPath = vistaFolderBrowserDialog.SelectedPath;
            }
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        //save button is clicked or enter is pressed
        private void okCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            // Names are trimmed before export, so surrounding spaces never reach the exported
            // data.
            exportCurvesAsync(RcdPath, this.SystemType, Client.Trim(), Farm.Trim(), Field.Trim(), Profile.Trim(), Paths, PointLabels, CurveType);
        }

        private void okCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // In label-only mode the zip file need not exist yet, so the path only has to be
            // non-blank; Profile is not required.
            if (PointLabelOnlyExport)
            {
                e.CanExecute = !string.IsNullOrWhiteSpace(RcdPath) && !string.IsNullOrWhiteSpace(Client) && !string.IsNullOrWhiteSpace(Farm) && !string.IsNullOrWhiteSpace(Field);
                return;
            }

            // Normal exports require an existing folder and a non-blank profile in addition to the
            // three names.
            e.CanExecute = Directory.Exists(RcdPath) && !string.IsNullOrWhiteSpace(Client) && !string.IsNullOrWhiteSpace(Farm) && !string.IsNullOrWhiteSpace(Field) && !string.IsNullOrWhiteSpace(Profile);
        }

        //upload button is clicked
        private void okRallaRiaCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            // Same export as the save command, but with rallaRiaUpload set to true.
            exportCurvesAsync(RcdPath, this.SystemType, Client.Trim(), Farm.Trim(), Field.Trim(), Profile.Trim(), Paths, PointLabels, CurveType,true);
        }

        private void okRallaRiaCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // RcdPath is not checked here because the upload route never writes to it.
            if (PointLabelOnlyExport)
            {
                e.CanExecute = !string.IsNullOrWhiteSpace(Client) && !string.IsNullOrWhiteSpace(Farm) && !string.IsNullOrWhiteSpace(Field);
                return;
            }

            e.CanExecute = !string.IsNullOrWhiteSpace(Client) && !string.IsNullOrWhiteSpace(Farm) && !string.IsNullOrWhiteSpace(Field) && !string.IsNullOrWhiteSpace(Profile);
        }

        /// <summary>
        /// Shows the busy indicator, prepares the output folder, runs the exporter off the UI
        /// thread, then zips, opens the folder or marks the upload. The window closes only after a
        /// successful run; on errors it stays open with a message.
        /// </summary>
        private async Task exportCurvesAsync(string rcdPath, SystemType systemType, string client, string farm, string field, string profile, IEnumerable<LineworkPath> paths,
            IEnumerable<PointLabel> pointLabels, CurveTypes curveType = CurveTypes.AB, bool rallaRiaUpload = false)
        {
            // Cleared in the finally block on every exit path, including the early return.
            xctkBusyIndicator.IsBusy = true;

            try
            {
                // Keeps the user's chosen path as the zip target before rcdPath may be redirected
                // to the temp folder.
                var zipFileName = rcdPath;
                try
                {
                    // Uploads and label-only exports write into the temp folder. It is deleted and
                    // recreated first, so files from an earlier run are not uploaded or zipped
                    // again.
                    if (rallaRiaUpload || PointLabelOnlyExport)
                    {
                        rcdPath = GlobalProperties.CurverUploadTempFolder;
                        if (Directory.Exists(rcdPath))
                            Directory.Delete(rcdPath, true);
                        Directory.CreateDirectory(rcdPath);
                    }
                }
                catch (Exception ex)
                {
                    // A temp-folder failure aborts the export; the finally block still clears the
                    // busy indicator.
                    MessageBoxHelper.ShowNonblocking("Failed to create temp folder.".Translate() + Environment.NewLine + "Details: ".Translate() + ex.Message, "Error".Translate());
                    Telemetry.TrackException(ex);
                    return;
                }

                // This only warns; the export continues either way.
                if (paths.Any(p => p.Label.Length > 20))
                    MessageBoxHelper.Show("The guide (layer) names longer than 20 characters will be trimmed.".Translate(), "Alert".Translate());

                // Copied on the UI thread because a dependency property cannot be read from the
                // Task.Run thread; UTMZone and UTMNS are plain properties.
                var curveTypes = AllowedCurveTypes;
                // The export runs on the thread pool so the busy indicator keeps rendering; its
                // exceptions are rethrown at this await.
                await Task.Run(() => new RCD_Curve_Export().ExportCurves(rcdPath, systemType, client, farm, field, profile, paths, pointLabels, curveTypes, UTMZone, UTMNS, curveType));

                if (rallaRiaUpload)
                {
                    // Uploads skip zipping and folder opening, because the exported files stay in
                    // the temp folder.
                    IsUploadClicked = true;
                }
                else
                {
                    if (PointLabelOnlyExport)
                    {
                        // Packs the temp folder's contents into the zip file the user chose,
                        // overwriting it if the save dialog allowed that.
                        using (var zipFile = new Ionic.Zip.ZipFile())
                        {
                            zipFile.AddDirectory(rcdPath);
                            zipFile.Save(zipFileName);
                        }
                    }
                    // Opens the zip location for label-only exports, otherwise the export folder.
                    DialogBoxHelper.OpenExportedFolder(PointLabelOnlyExport ? zipFileName : rcdPath, this.GetLogicalParent<Window>());
                    IsOkayClicked = true;
                }

                // Reached only on success, so either IsOkayClicked or IsUploadClicked is true when
                // the window closes this way.
                Close();
            }
            catch (DirectoryNotFoundException ex)
            {
                // This catch must precede the general one; DirectoryNotFoundException gets a
                // specific long-path hint.
                Telemetry.TrackException(ex, true);
                MessageBoxHelper.ShowNonblocking("Failed to create file. This can occur when the file path is too long (over 260 characters). Change your directory path to be shorter and try again.\r\nIf it keeps happening, please send us a report (Help > Send Feedback...)\r\nDetail: " + ex.Message, "");
            }
            catch (Exception ex)
            {
                // Other failures only show their message; the window stays open so the user can
                // adjust inputs and retry.
                Telemetry.TrackException(ex, ex is ArgumentOutOfRangeException || ex is IOException);
                MessageBoxHelper.ShowNonblocking(ex.Message, "");
            }
            finally
            {
                xctkBusyIndicator.IsBusy = false;
            }
        }
    }
}
