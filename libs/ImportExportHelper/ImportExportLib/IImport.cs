using System.ComponentModel;
using System.Threading;
using ImportExportLib.Models;

namespace ImportExportLib
{
    /// <summary>
    /// An importer the import wizard lists: it reads a source into layers.
    /// </summary>
    public interface IImport
    {
        string Name { get; }

        string Description { get; }

        bool SupportsCancellation { get; }

        /// <summary>
        /// The UTM zone the imported data is placed in.
        /// </summary>
        UTMManager UtmManager { get; }

        /// <summary>
        /// Reads the source. A source that can't be read gives results with ErrorMessage set.
        /// </summary>
        ImportResults Import(string filename, ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken);
    }
}
