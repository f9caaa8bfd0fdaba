/*
 * Lets the user pick an import type from a searchable list, choose a file or folder for it, scan
 * it and import it on a background thread, handing the results to whoever listens to
 * CloseRequested. The Scan and OK buttons run pickAndScanFileAsync, which calls pickFile and then
 * SetFileNameAndScanAndAttemptImport; that scans and may call importFileAsync right away. Imports
 * that implement IImportRallaRiaOperationsCenter skip the file dialog and go through importJD,
 * whose window callback calls importFileAsync. The methods share state through the Filename,
 * Warning, SelectedImport and BusyStatus dependency properties. Before either the scan or the
 * import runs, the UTM zone from AppModel's project variables is copied into the import's
 * UtmManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlGradeDesign;
using ControlRallaRiaFieldOperation;
using ImportExportLib;
using RallaRiaInterface;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using static NGettext.Wpf.Translation;

namespace CtrlGradeDesign.Windows.Import.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for import_step1_filepicker_design.xaml
    /// </summary>
    public partial class Import_Step1_FilePicker : NotifyableUserControl, ICacheable
    {
        #region dependency properties

        /// <summary>
        /// Provides the project variables whose UTM zone and hemisphere are handed to each import
        /// before scanning or importing.
        /// </summary>
        public static readonly DependencyProperty AppModelProperty =
            DependencyProperty.Register(nameof(AppModel), typeof(ctrlGradeDesign), typeof(Import_Step1_FilePicker));

        public ctrlGradeDesign AppModel
        {
            get { return (ctrlGradeDesign)GetValue(AppModelProperty); }
            set { SetValue(AppModelProperty, value); }
        }

        public static readonly DependencyProperty AvailableImportsProperty =
            DependencyProperty.Register(nameof(AvailableImports), typeof(List<IImport>), typeof(Import_Step1_FilePicker));

        public List<IImport> AvailableImports
        {
            get { return (List<IImport>)GetValue(AvailableImportsProperty); }
            set { SetValue(AvailableImportsProperty, value); }
        }

        public static readonly DependencyProperty SelectedImportProperty =
            DependencyProperty.Register(nameof(SelectedImport), typeof(IImport), typeof(Import_Step1_FilePicker));

        public IImport SelectedImport
        {
            get { return (IImport)GetValue(SelectedImportProperty); }
            set { SetValue(SelectedImportProperty, value); }
        }

        /// <summary>
        /// The default BusyStatus object is held in the property metadata, so every picker that
        /// doesn't set its own shares that one object.
        /// </summary>
        public static readonly DependencyProperty BusyStatusProperty =
            DependencyProperty.Register(nameof(BusyStatus), typeof(BusyStatus), typeof(Import_Step1_FilePicker), new PropertyMetadata(new BusyStatus()));

        public BusyStatus BusyStatus
        {
            get { return (BusyStatus)GetValue(BusyStatusProperty); }
            set { SetValue(BusyStatusProperty, value); }
        }

        public static readonly DependencyProperty ExistingPixelSizeProperty =
            DependencyProperty.Register(nameof(ExistingPixelSize), typeof(double), typeof(Import_Step1_FilePicker), new PropertyMetadata(0.0));

        public double ExistingPixelSize
        {
            get { return (double)GetValue(ExistingPixelSizeProperty); }
            set { SetValue(ExistingPixelSizeProperty, value); }
        }

        /// <summary>
        /// Holds the chosen path, or a fixed name for operations-center imports; importFileAsync
        /// refuses to run while this is null.
        /// </summary>
        public static readonly DependencyProperty FilenameProperty =
            DependencyProperty.Register(nameof(Filename), typeof(string), typeof(Import_Step1_FilePicker));

        public string Filename
        {
            get { return (string)GetValue(FilenameProperty); }
            set { SetValue(FilenameProperty, value); }
        }

        /// <summary>
        /// Set from the scan result or to an error text; any non-null value stops the automatic
        /// import after a scan.
        /// </summary>
        public static readonly DependencyProperty WarningProperty =
            DependencyProperty.Register(nameof(Warning), typeof(string), typeof(Import_Step1_FilePicker));

        public string Warning
        {
            get { return (string)GetValue(WarningProperty); }
            set { SetValue(WarningProperty, value); }
        }

        #endregion dependency properties

        /// <summary>
        /// Raised when the picker should close, with the import results, or null when cancelled
        /// </summary>
        public event CloseRequestedEventArgs CloseRequested;

        public delegate void CloseRequestedEventArgs(object sender, ImportResults results);

        public Import_Step1_FilePicker()
        {
            InitializeComponent();
        }

        private async void buttonScan_Click(object sender, RoutedEventArgs e)
        {
            await pickAndScanFileAsync();
        }

        /// <summary>
        /// With no file chosen yet, OK opens the picker instead of importing, so a cleared Filename
        /// sends the user back to choosing a file.
        /// </summary>
        private async void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(Filename))
            {
                await pickAndScanFileAsync();
            }
            else
            {
                await importFileAsync();
            }
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // A null result tells the listener that the picker was cancelled rather than finished.
            CloseRequested?.Invoke(sender, null);
        }

        private void listboxImportType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clears both values so a file chosen for one import type is never imported with
            // another.
            Filename = Warning = null;
        }

        /// <summary>
        /// Does a bunch of things
        /// Picks a file
        /// Scans it, to check if it's valid
        /// Then immediately imports it, unless it has user inputs or other warnings
        /// </summary>
        /// <returns></returns>
        private async Task pickAndScanFileAsync()
        {
            // RallaRia operations skip the file dialog. importJD shows its own window and
            // imports from its callback.
            var jdImport = SelectedImport as IImportRallaRiaOperationsCenter;
            // This path returns before any file dialog, and the import is started later from
            // importJD's callback.
            if (jdImport != null)
            {
                importJD(jdImport);
                return;
            }

            var import = SelectedImport; // the edited value will change the filepicker button, so I want to grab this now.
            var filename = pickFile(import);
            // A null filename, from a cancelled dialog, still goes through so the earlier Filename
            // is kept and no import starts.
            await SetFileNameAndScanAndAttemptImport(filename);
        }

        public async Task SetFileNameAndScanAndAttemptImport(string filename)
        {
            var import = SelectedImport; // the edited value will change the filepicker button, so I want to grab this now.
            // Captured once so the scan uses the same status object, and its cancellation token,
            // from start to finish.
            var busy = BusyStatus;
            try
            {
                // Scanning is skipped when no file was picked and when the import can't scan;
                // Warning then keeps its previous value.
                if (filename != null)
                {
                    var scanner = import as ICanScan;
                    if (scanner != null)
                    {
                        // The busy scope covers the zone setup and the scan, and ends with the
                        // using block.
                        using (busy.Start(_("Scanning file"), import.SupportsCancellation, null, 0, true))
                        {
                            import.UtmManager.SetUtmZone(this.AppModel.ProjVars.UtmZone, this.AppModel.ProjVars.UtmNs);

                            // The scan runs on a worker thread with the busy status's token; a
                            // null result means nothing to warn about.
                            Warning = await Task.Run(() =>
                            {
                                return scanner.Scan(filename, busy.CancellationToken);
                            });
                        }
                    }
                }

                // A null or blank path leaves the existing Filename in place.
                Filename = string.IsNullOrWhiteSpace(filename) ? Filename : filename;

                // attempt import (only if the import types don't require user intervention)
                bool attemptImport = false;

                // Reads the list's current selection rather than the import captured above; when
                // it needs user input the flag is set, which holds back the automatic import.
                var withOptions = listboxImportType.SelectedItem as IImportNeedsUserInput;
                if (withOptions != null)
                {
                    attemptImport = true;
                    var adaptImport = withOptions as ADAPT_Import;
                    if (adaptImport != null)
                    {
                        // An ADAPT import that already has operation data clears the flag, so it
                        // imports at once like an import without options.
                        if (adaptImport.OperationDataList?.Any() == true)
                        {
                            attemptImport = false; // there's options availble, but can't show user, doh!
                        }
                    }
                }

                // Example: a plain single-file import whose scan returns null, with a file picked,
                // goes straight to importFileAsync without waiting for OK.
                if (Warning == null && filename != null && !attemptImport)
                {
                    await importFileAsync();
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is System.Threading.ThreadAbortException || ex.InnerException is OperationCanceledException || ex.InnerException is System.Threading.ThreadAbortException)
            {
                // Import cancelled, case closed
            }
            catch (MessageBoxException ex)
            {
                // Every caught failure leaves the same Warning text, which also blocks the
                // automatic import on the next scan until a clean scan replaces it; only
                // unexpected exceptions are sent to telemetry.
                MessageBoxHelper.Show(ex);
                Warning = _("Error reading file");
            }
            catch (NotImplementedException ex)
            {
                MessageBoxHelper.ShowNonblocking(ex.Message);
                Warning = _("Error reading file");
            }
            catch (System.OutOfMemoryException)
            {
                MessageBoxHelper.ShowNonblocking(_("Unable to open the file, as ran out of memory during operation."));
                Warning = _("Error reading file");
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                MessageBoxHelper.ShowNonblocking(ex.Message);
                Warning = _("Error reading file");
            }
        }

        private void importJD(IImportRallaRiaOperationsCenter jdImport)
        {
            // Only the shapefile kind is handled here; any other operations-center import throws.
            var shapefileImport = jdImport as JD_Shapefile_Import;
            if (shapefileImport != null)
            {
                var w = new WindowRallaRiaFieldOperation();
                // The callback runs once the window reports the chosen field operations, giving
                // the import its API object and layers before importing.
                w.ImportShapefileCallback = new Action<IEnumerable<JdFieldOperation>>(async layers =>
                {
                    shapefileImport.JDApi = w.JdApi;
                    shapefileImport.JdFieldOperations = layers;
                    // No scan comes first, so the project's zone is given here as the scan step does.
                    shapefileImport.UtmManager.SetUtmZone(AppModel.ProjVars.UtmZone, AppModel.ProjVars.UtmNs);
                    // A fixed name stands in for a path so importFileAsync's null check passes.
                    Filename = JD_Shapefile_Import.NAME_FOR_JDOC_IMPORT;
                    w.Close();
                    await importFileAsync();
                });
                // The owner is set only once the control is loaded.
                if (IsLoaded)
                { w.Owner = UIHelper.GetLogicalParent<Window>(this); }
                w.ShowDialog(MyJdTaskWindowTypes.CanSelectFields);
            }
            else
            {
                throw new NotImplementedException("Unknown JD import");
            }
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled; import types that are
        /// neither single-file nor folder imports throw.
        /// </summary>
        private string pickFile(IImport import)
        {
            string filename = null;
            {
                var withSingleFile = import as IImportSingleFile;
                if (withSingleFile != null)
                {
                    // Starts in the user's Documents folder. The filter appends an all-files
                    // entry, so a filter of "LAS files (*.las)|*.las" becomes "LAS files
                    // (*.las)|*.las|All files (*.*)|*.*".
                    var fileDialog = new VistaOpenFileDialog()
                    {
                        DefaultExt = withSingleFile.Extension,
                        AddExtension = true,
                        CheckPathExists = true,
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        Filter = withSingleFile.FileDialogFilter + "|All files (*.*)|*.*",
                    };

                    var result = fileDialog.ShowDialog(UIHelper.TryFindParent<Window>(this));

                    if (result == true)
                    {
                        filename = fileDialog.FileName;
                    }
                }
                else
                {
                    var withFolder = import as IImportFolder;

                    if (withFolder != null)
                    {
                        // Folder imports get a folder browser that can't create new folders; the
                        // selected folder path is returned in place of a file name.
                        var folderDialog = new VistaFolderBrowserDialog()
                        {
                            Description = withFolder.FolderDialogDescription,
                            ShowNewFolderButton = false,
                        };

                        var result = folderDialog.ShowDialog(UIHelper.TryFindParent<Window>(this));

                        if (result == true)
                        {
                            filename = folderDialog.SelectedPath;
                        }
                    }
                    else
                    {
                        throw new NotImplementedException("Not yet clever enough for this import type");
                    }
                }
            }

            return filename;
        }

        /// <summary>
        /// Both checks throw before the try block, so their exceptions are not handled by the
        /// catches below.
        /// </summary>
        private async Task importFileAsync()
        {
            if (Filename == null)
            {
                throw new ArgumentNullException("Filename");
            }

            var import = SelectedImport;
            if (import == null)
            {
                throw new ArgumentNullException("Selected Import");
            }

            var busyIndicationStatus = BusyStatus;
            var filename = Filename;

            try
            {
                using (busyIndicationStatus.Start(_("Importing data"), import.SupportsCancellation, TimeSpan.Zero, 0, false))
                {
                    // Imports that need user input don't get the project zone set here.
                    if (!(import is IImportNeedsUserInput))
                    {
                        import.UtmManager.SetUtmZone(AppModel.ProjVars.UtmZone, AppModel.ProjVars.UtmNs);
                    }

                    // Runs on a worker thread, with progress reported to the busy status and
                    // cancellation through its token.
                    var results = await Task.Run(() =>
                    {
                        return import.Import(filename, busyIndicationStatus.ProgressChangedEventHandler, busyIndicationStatus.CancellationToken);
                    });

                    // If the control was unloaded while importing, the results are dropped without
                    // raising CloseRequested.
                    if (!IsLoaded)
                    {
                        return;
                    }

                    if (results == null)
                    {
                        throw new NullReferenceException("Import results was null incorrectly");
                    }


                    // An error from the import is shown and Filename is kept, so OK tries the same
                    // file again.
                    if (!string.IsNullOrEmpty(results.ErrorMessage))
                    {
                        MessageBoxHelper.Show(results.ErrorMessage);
                        return;
                    }

                    // An empty result clears Filename, so the next OK press reopens the picker.
                    if (!results.Any())
                    {
                        MessageBoxHelper.Show(_("Unable to find any data to import. Check the file has the data you're expecting."));
                        Filename = null;
                        return;
                    }

                    busyIndicationStatus.ProgressChangedEventHandler.Report(this, 100, _("Finished loading data. Rendering display"));

                    // Stamps the results with the current selection and file name before handing
                    // them to the listener.
                    results.SourceImport = SelectedImport;
                    results.Filename = Filename;

                    CloseRequested(this, results);
                }
            }
            catch (OperationCanceledException)
            {
                // They cancelled
            }
            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
            {
                // They cancelled
            }
            catch (MessageBoxException ex)
            {
                var m = CommonLib.HelperCode.MessageBoxHelper.Show(ex);
                Warning = _("Error reading file");
            }
            catch (NotImplementedException ex)
            {
                MessageBoxHelper.ShowNonblocking(ex.Message);
                Warning = _("Error reading file");
            }
            catch (System.OutOfMemoryException)
            {
                MessageBoxHelper.ShowNonblocking(_("Unable to open the file, as ran out of memory during operation."));
                Warning = _("Error reading file");
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                MessageBoxHelper.ShowNonblocking(ex.Message);
                Warning = _("Error reading file");
            }

        }

        /// <summary>
        /// Whitespace-only text removes the filter. Otherwise single-file imports match on name,
        /// description or dialog filter, other imports on name or description, and items that
        /// aren't imports are hidden.
        /// </summary>
        private void txtSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var listbox = this.listboxImportType;
            var filter = this.txtSearchBox.Text;

            if (string.IsNullOrWhiteSpace(filter))
            {
                listbox.Items.Filter = null;
            }
            else
            {
                listbox.Items.Filter = obj =>
                {
                    var importSingle = obj as IImportSingleFile;
                    if (importSingle == null)
                    {
                        var import = obj as IImport;
                        return import != null &&
                        filter.Search(import.Name, import.Description);
                    }

                    return filter.Search(importSingle.Name, importSingle.Description, importSingle.FileDialogFilter);
                };
            }

            // If nothing is left selected, the first item is selected so that SelectedImport is
            // not left empty.
            if (listbox.SelectedIndex == -1)
            {
                listbox.SelectedIndex = 0;
            }
        }

        private void buttonClearSearchText_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the box raises TextChanged, which removes the list filter.
            txtSearchBox.Clear();
        }
    }
}
