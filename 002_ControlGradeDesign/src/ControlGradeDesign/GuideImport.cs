using CommonLib.HelperCode;
using CtrlGradeDesign.Windows.Import;
using GradeDesignProjectVariables;
using ImportExportLib;
using Mapper;
using Microsoft.Win32;
using ScriptableActions;
using Shapes2DHelper;
using System;
using System.IO;
using System.Threading;
using System.Windows;
using static NGettext.Wpf.Translation;

namespace ControlGradeDesign
{
    /// <summary>
    /// Guides read from a file, for the Guides menu's imports: the lines (and polygon outlines) of a
    /// shapefile as one polyline guide, its points as one point guide; the rows of a CSV file as one
    /// polyline guide through them or as one point guide. The guides are in the given UTM zone (a
    /// geographic file is projected into it) and are named after the file. Lines are simplified
    /// (Douglas-Peucker, SIMPLIFY_TOLERANCE) when asked.
    /// </summary>
    public static class GuideImport
    {
        /// <summary>
        /// How far (m) a simplified line may stray from the line imported.
        /// </summary>
        public const double SIMPLIFY_TOLERANCE = 0.1;

        /// <summary>
        /// Asks for the files (shapefiles, or CSV files with fromCsv) and adds their guides to the
        /// project's guides, in its UTM zone, as the import wizard's actions given to run; a
        /// project without a zone yet takes the zone of the first shapefile's .prj. For CSV files
        /// the user chooses polyline or point guides. A file that cannot be read is reported and
        /// skipped. False when nothing was asked for.
        /// </summary>
        public static bool Import(Window owner, ProjectVariables projVars, MapControl mapper, bool fromCsv, bool simplify, BusyStatus busyStatus, Func<UndoableAction, bool> run)
        {
            var title = fromCsv ? _("Import CSV") : _("Import guides");
            var dialog = new OpenFileDialog
            {
                Title = title,
                Filter = fromCsv ? _("Delimited text") + " (*.csv;*.txt;*.xyz)|*.csv;*.txt;*.xyz" : _("Shapefiles") + " (*.shp)|*.shp",
                Multiselect = true,
            };
            if (dialog.ShowDialog(owner) != true)
                return false;

            if (!projVars.IsUtmZoneDefined && !fromCsv
                && ImportHelpers.TryReadUtmZoneFromPrj(dialog.FileNames[0], out int zone, out string hemisphere))
            {
                projVars.UtmZone = zone;
                projVars.UtmNs = hemisphere;
                mapper.UTMZone = zone;
                mapper.UTMNS = hemisphere;
            }
            if (!projVars.IsUtmZoneDefined)
            {
                MessageBoxHelper.Show(owner, _("Please import a surface first, so that the project has a UTM zone for the guides."), title);
                return false;
            }

            bool asPolyline = true;
            if (fromCsv)
            {
                var answer = MessageBoxHelper.Show(owner, _("Join the points of each file into a polyline guide? (No: import them as point guides.)"),
                    title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel)
                    return false;
                asPolyline = answer == MessageBoxResult.Yes;
            }

            foreach (var file in dialog.FileNames)
            {
                ImportResults results;
                try
                {
                    using (busyStatus.Start(_("Importing guides")))
                    {
                        results = fromCsv
                            ? read(new CSV_Import { PointsType = asPolyline ? ImportPointsType.DrainLine : ImportPointsType.SafetyLocations }, file, projVars)
                            : read(new Shapefile_Import_DotSpatial(), file, projVars);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
                {
                    MessageBoxHelper.Show(owner, Path.GetFileName(file) + ": " + ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }
                foreach (var layer in results.PointLayers)
                {
                    // Points go as point guides; lines and polygon outlines as polyline guides.
                    bool isPoints = layer.LineType == ImportPointsType.SafetyLocations || layer.LineType == ImportPointsType.ElevationPointsQualityTestOnly;
                    layer.LineType = isPoints ? ImportPointsType.SafetyLocations : ImportPointsType.DrainLine;
                    for (int i = 0; simplify && !isPoints && i < layer.Points.Count; i++)
                        layer.Points[i] = LineSimplifier.DouglasPeuckerReduction2DMaybeRing(layer.Points[i], SIMPLIFY_TOLERANCE);
                }
                var actions = ImportToProject.CreateActions(projVars, results, results.PointLayers, GuideMergeOption.JoinShortEnds, owner);
                if (actions.Count == 0)
                {
                    MessageBoxHelper.Show(owner, Path.GetFileName(file) + ": " + _("No lines or points were found."), title);
                }
                actions.ForEach(action => run(action));
            }
            return true;
        }

        /// <summary>
        /// The file read by the importer in the project's UTM zone; throws InvalidDataException
        /// when the importer cannot read it.
        /// </summary>
        private static ImportResults read<T>(T import, string filename, ProjectVariables projVars) where T : IImport, ICanScan
        {
            import.UtmManager.SetUtmZone(projVars.UtmZone, projVars.UtmNs);
            var problem = import.Scan(filename, CancellationToken.None);
            if (problem != null)
                throw new InvalidDataException(problem);
            var results = import.Import(filename, null, CancellationToken.None);
            if (!string.IsNullOrEmpty(results.ErrorMessage))
                throw new InvalidDataException(results.ErrorMessage);
            return results;
        }
    }
}
