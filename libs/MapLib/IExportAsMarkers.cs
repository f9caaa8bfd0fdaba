using System.Collections.Generic;

namespace MapLib
{
    /// <summary>
    /// A layer whose content can be given as labelled marker points.
    /// </summary>
    public interface IExportAsMarkers
    {
        IEnumerable<PointLabel> ExportMarkers();
    }
}
