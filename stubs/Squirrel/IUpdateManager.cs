// Stands in for Squirrel.Windows' IUpdateManager (the package is not served).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Squirrel
{
    public interface IUpdateManager : IDisposable
    {
        string ApplicationName { get; }
        string RootAppDirectory { get; }
        Task<UpdateInfo> CheckForUpdate(bool ignoreDeltaUpdates = false, Action<int> progress = null);
        Task DownloadReleases(IEnumerable<ReleaseEntry> releasesToDownload, Action<int> progress = null);
        Task<string> ApplyReleases(UpdateInfo updateInfo, Action<int> progress = null);
    }
}
