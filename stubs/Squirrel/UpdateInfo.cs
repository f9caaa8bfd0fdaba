// Stands in for Squirrel.Windows' UpdateInfo (the package is not served): what a check for updates
// found.
using System.Collections.Generic;

namespace Squirrel
{
    public class UpdateInfo
    {
        public UpdateInfo(List<ReleaseEntry> releasesToApply)
        {
            ReleasesToApply = releasesToApply ?? new List<ReleaseEntry>();
        }

        /// <summary>
        /// The packages that bring the program from its version to the newest; empty when it is
        /// up to date or no release was found.
        /// </summary>
        public List<ReleaseEntry> ReleasesToApply { get; }
    }
}
