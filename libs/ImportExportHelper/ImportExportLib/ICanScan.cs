using System.Threading;

namespace ImportExportLib
{
    /// <summary>
    /// An importer that checks a file before importing it.
    /// </summary>
    public interface ICanScan
    {
        /// <summary>
        /// Null when the file can be imported; otherwise the warning shown to the user.
        /// </summary>
        string Scan(string filename, CancellationToken cancellationToken);
    }
}
