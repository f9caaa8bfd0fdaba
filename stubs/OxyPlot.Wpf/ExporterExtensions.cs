// Stands in for OxyPlot.Wpf's ExporterExtensions (the package is not served): writes what an
// OxyPlot exporter produces into a file.
using System.IO;

namespace OxyPlot.Wpf
{
    public static class ExporterExtensions
    {
        /// <summary>Exports the model to the file at path, replacing any file already there.</summary>
        public static void ExportToFile(this IExporter exporter, IPlotModel model, string path)
        {
            using (var stream = File.Create(path))
            {
                exporter.Export(model, stream);
            }
        }
    }
}
