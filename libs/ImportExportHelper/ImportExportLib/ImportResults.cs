using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ImportExportLib
{
    /// <summary>
    /// What an import found. Enumerating it gives every layer.
    /// </summary>
    public class ImportResults : IEnumerable<ImportLayer>
    {
        public List<ImportRasterLayer> RasterLayers { get; set; } = new List<ImportRasterLayer>();

        public List<ImportPointsLayer> PointLayers { get; set; } = new List<ImportPointsLayer>();

        /// <summary>
        /// Surfaces first, then points.
        /// </summary>
        public IEnumerable<ImportLayer> AllLayers =>
            (RasterLayers ?? Enumerable.Empty<ImportRasterLayer>()).Cast<ImportLayer>()
            .Concat(PointLayers ?? Enumerable.Empty<ImportPointsLayer>())
            .ToList();

        /// <summary>
        /// Set when the source could not be imported; the wizard shows it.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// The importer that made these results.
        /// </summary>
        public IImport SourceImport { get; set; }

        public string Filename { get; set; }

        public static ImportResults Error(string message)
        {
            return new ImportResults { ErrorMessage = message };
        }

        public IEnumerator<ImportLayer> GetEnumerator()
        {
            return AllLayers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
