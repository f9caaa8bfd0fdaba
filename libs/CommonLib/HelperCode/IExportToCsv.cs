using System.Collections.Generic;
using DotSpatial.Projections;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// A layer that can write itself as CSV lines.
    /// </summary>
    public interface IExportToCsv
    {
        /// <summary>
        /// The CSV lines (a header first when includeHeaders), or null when the mode is not supported.
        /// pi is the projection used for CsvExportMode.NamedCoordinateSystem.
        /// </summary>
        IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false);
    }
}
