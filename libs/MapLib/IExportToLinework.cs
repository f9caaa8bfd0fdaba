using System.Collections.Generic;

namespace MapLib
{
    /// <summary>
    /// A layer that can give its geometry as polylines.
    /// </summary>
    public interface IExportToLinework
    {
        IEnumerable<LineworkPath> ExportAsLinework();
    }
}
