using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using CommonLib.HelperCode;
using ImportExportLib.JDAdaptHelpers.jdCalls;
using RallaRiaInterface;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    /// <summary>
    /// Imports the shapefiles of field operations fetched from the RallaRia operations center.
    /// The wizard has no file for it, so its file name is NAME_FOR_JDOC_IMPORT.
    /// </summary>
    public class JD_Shapefile_Import : Shapefile_Import_DotSpatial, IImportRallaRiaOperationsCenter
    {
        public static string NAME_FOR_JDOC_IMPORT => _("RallaRia Operations Center");

        public override string Name => _("RallaRia Operations Center field operations");

        public override string Description => _("Field operation shapefiles from the RallaRia Operations Center");

        /// <summary>
        /// The connection the field operations were chosen through.
        /// </summary>
        public JdApiCalls JDApi { get; set; }

        /// <summary>
        /// The field operations whose shapefiles are imported.
        /// </summary>
        public IEnumerable<JdFieldOperation> JdFieldOperations { get; set; }

        /// <summary>
        /// The shapefiles fetched for the chosen field operations.
        /// </summary>
        public List<string> ShapefilePaths { get; set; } = new List<string>();

        /// <summary>
        /// Fetches the shapefiles of the chosen field operations (when a connection and operations
        /// are set) and imports every one; the file name is only the placeholder.
        /// </summary>
        public override ImportResults Import(string filename, ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken)
        {
            if (JDApi != null && JdFieldOperations != null)
                ShapefilePaths = fetchShapefiles(progressChanged, cancellationToken);

            var results = new ImportResults();
            foreach (var path in ShapefilePaths)
            {
                var problem = Scan(path, cancellationToken);
                if (problem != null)
                    return ImportResults.Error(problem);
                var one = base.Import(path, progressChanged, cancellationToken);
                if (!string.IsNullOrEmpty(one.ErrorMessage))
                    return one;
                results.PointLayers.AddRange(one.PointLayers);
            }
            return results;
        }

        /// <summary>
        /// Asks the platform for each operation's shapefile (it answers "still processing" until
        /// the file is ready), downloads the zip and unpacks it into a folder of its own under the
        /// temporary folder; the .shp files found.
        /// </summary>
        private List<string> fetchShapefiles(ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken)
        {
            var folder = Path.Combine(Path.GetTempPath(), "TorvoRix", "JdShapefiles", Guid.NewGuid().ToString("N"));
            var operations = JdFieldOperations.ToList();
            var paths = new List<string>();
            for (int i = 0; i < operations.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progressChanged.Report(100 * i / operations.Count, _("Fetching {0}", operations[i].descriptionForSearch));

                var self = JdLink.ListToDictionary(operations[i].Links).FindOrDefault("self");
                var fileUrl = JDApi.Resources.GetAsyncFileUrl(self + "/shapefile", cancellationToken).GetAwaiter().GetResult();
                var zip = JDApi.Resources.GetFile(fileUrl);

                var operationFolder = Path.Combine(folder, i.ToString());
                Directory.CreateDirectory(operationFolder);
                using (var stream = new MemoryStream(zip))
                using (var archive = new ZipArchive(stream))
                {
                    archive.ExtractToDirectory(operationFolder);
                }
                paths.AddRange(Directory.GetFiles(operationFolder, "*.shp", SearchOption.AllDirectories));
            }
            return paths;
        }
    }
}
