// Stands in for Squirrel.Windows' UpdateInfo (the package is not served): what a check for updates
// found.
using System.Collections.Generic;
using NuGet;

namespace Squirrel
{
    public class UpdateInfo
    {
        public UpdateInfo(SemanticVersion currentlyInstalledVersion, List<ReleaseEntry> releasesToApply)
        {
            CurrentlyInstalledVersion = currentlyInstalledVersion;
            ReleasesToApply = releasesToApply ?? new List<ReleaseEntry>();
        }

        public SemanticVersion CurrentlyInstalledVersion { get; }

        /// <summary>
        /// The packages that bring the program from its version to the newest; empty when it is
        /// up to date or no release was found.
        /// </summary>
        public List<ReleaseEntry> ReleasesToApply { get; }
    }
}
