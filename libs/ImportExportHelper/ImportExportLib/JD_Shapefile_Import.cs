using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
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
        /// The shapefiles fetched for the chosen field operations.
        /// </summary>
        public List<string> ShapefilePaths { get; set; } = new List<string>();

        /// <summary>
        /// Imports every fetched shapefile; the file name is only the placeholder.
        /// </summary>
        public override ImportResults Import(string filename, ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken)
        {
            var results = new ImportResults();
            foreach (var path in ShapefilePaths)
            {
                var one = base.Import(path, progressChanged, cancellationToken);
                if (!string.IsNullOrEmpty(one.ErrorMessage))
                    return one;
                results.PointLayers.AddRange(one.PointLayers);
            }
            return results;
        }
    }
}
