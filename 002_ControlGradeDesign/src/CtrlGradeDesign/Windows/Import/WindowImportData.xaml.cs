using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlGradeDesign;
using ControlLayerManagement.Models;
using CtrlGradeDesign.Windows.Import.ImportSubcontrols;
using ImportExportLib;
using MapLib;

namespace CtrlGradeDesign.Windows.Import
{
    /// <summary>
    /// The import wizard. Step 1 (Import_Step1_FilePicker) picks an importer and its file (or the
    /// field operations of the RallaRia operations center) and imports it; step 2
    /// (Import_Step2_Confirmation) shows what was found and the user confirms the layers to add.
    /// Each step ends by raising CloseRequested: cancelling either closes the window with
    /// DialogResult false; confirming step 2 closes it with DialogResult true and Results,
    /// ImportedLayers and GuideMergeOption set, for ImportToProject to add to the project.
    /// </summary>
    public partial class WindowImportData : WindowBase
    {
        /// <summary>
        /// The surface kinds a confirmed surface can be taken as.
        /// </summary>
        private static readonly SurfaceLayerTypesV2[] RASTER_TYPES =
        {
            SurfaceLayerTypesV2.EG, SurfaceLayerTypesV2.FG, SurfaceLayerTypesV2.Cut, SurfaceLayerTypesV2.CutFill, SurfaceLayerTypesV2.TopsoilStrip,
        };

        private readonly ctrlGradeDesign _appModel;
        private readonly Import_Step1_FilePicker _step1;

        /// <summary>
        /// With a file name (a file dropped on the layers panel) the importer for the file's
        /// extension is chosen and the file is scanned and imported at once.
        /// </summary>
        public WindowImportData(ctrlGradeDesign appModel, string filename = null)
        {
            InitializeComponent();
            _appModel = appModel;

            var imports = CreateImports();
            _step1 = new Import_Step1_FilePicker
            {
                AppModel = appModel,
                BusyStatus = this.BusyStatus,
                AvailableImports = imports,
                ExistingPixelSize = appModel.ProjVars.ElevationLayers.OfType<ElevationLayerVariables>().Any() ? appModel.ProjVars.PixelSizeMeters : 0,
                SelectedImport = (filename == null ? null : ImportFor(imports, filename)) ?? imports.First(),
            };
            _step1.CloseRequested += step1_CloseRequested;
            contentStep.Content = _step1;

            if (filename != null)
            {
                Loaded += async (s, e) => await _step1.SetFileNameAndScanAndAttemptImport(filename);
            }
        }

        public BusyStatus BusyStatus { get; } = new BusyStatus();

        /// <summary>
        /// What step 1 imported.
        /// </summary>
        public ImportResults Results { get; private set; }

        /// <summary>
        /// The layers confirmed in step 2.
        /// </summary>
        public ImportLayer[] ImportedLayers { get; private set; }

        public GuideMergeOption GuideMergeOption { get; private set; }

        /// <summary>
        /// The importers the wizard lists, in the order listed.
        /// </summary>
        public static List<IImport> CreateImports()
        {
            return new List<IImport>
            {
                new CSV_Import(),
                new LAS_Import(),
                new ESRI_ASCII_Import(),
                new SurferGrid_Import(),
                new Shapefile_Import_DotSpatial(),
                new Multiplane_Import(),
                new RCD_Import(),
                new ADAPT_Import(),
                new JD_Shapefile_Import(),
            };
        }

        /// <summary>
        /// The first of the importers whose file dialog filter lists the file's extension; null
        /// when none does.
        /// </summary>
        public static IImport ImportFor(IEnumerable<IImport> imports, string filename)
        {
            var extension = Path.GetExtension(filename);
            if (string.IsNullOrEmpty(extension))
                return null;
            return imports.OfType<IImportSingleFile>()
                .Where(i => !(i is IImportRallaRiaOperationsCenter))
                .FirstOrDefault(i => (i.FileDialogFilter ?? string.Empty).Split('|').Skip(1).Where((_, index) => index % 2 == 0)
                    .SelectMany(patterns => patterns.Split(';'))
                    .Any(pattern => string.Equals(Path.GetExtension(pattern.Trim()), extension, StringComparison.OrdinalIgnoreCase))) as IImport;
        }

        private void step1_CloseRequested(object sender, ImportResults results)
        {
            if (results == null)
            {
                DialogResult = false;
                return;
            }

            Results = results;
            var step2 = new Import_Step2_Confirmation { SelectableRasterTypes = RASTER_TYPES };
            step2.Setup(_appModel, results);
            step2.CloseRequested += step2_CloseRequested;
            contentStep.Content = step2;
        }

        private void step2_CloseRequested(object sender, IEnumerable<ImportLayer> results, GuideMergeOption guideMergeOption)
        {
            if (results == null)
            {
                DialogResult = false;
                return;
            }

            // The layers are taken now: step 2 hands a view of its selection.
            ImportedLayers = results.ToArray();
            GuideMergeOption = guideMergeOption;
            DialogResult = true;
        }
    }
}
