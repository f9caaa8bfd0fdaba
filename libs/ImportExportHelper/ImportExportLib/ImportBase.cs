using System.ComponentModel;
using System.Threading;
using CommonLib.HelperCode;
using ImportExportLib.Models;

namespace ImportExportLib
{
    /// <summary>
    /// What every importer shares: its name and the UTM zone its data is placed in.
    /// </summary>
    public abstract class ImportBase : NotifyPropertyChanged, IImport
    {
        public abstract string Name { get; }

        public abstract string Description { get; }

        public virtual bool SupportsCancellation => true;

        public UTMManager UtmManager { get; } = new UTMManager();

        public abstract ImportResults Import(string filename, ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken);

        public override string ToString()
        {
            return Name;
        }
    }
}
