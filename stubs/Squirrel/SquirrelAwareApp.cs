// Stands in for Squirrel.Windows' SquirrelAwareApp (the package is not served): runs the install,
// update, obsolete and uninstall hooks that the installer asks for with --squirrel-* arguments.
using System;
using System.Linq;
using NuGet;

namespace Squirrel
{
    public static class SquirrelAwareApp
    {
        /// <summary>
        /// Looks at the program's first argument. For --squirrel-install, -updated, -obsolete and
        /// -uninstall followed by a version, the hook is run and the process ends, as such a run
        /// exists only for the hook; for --squirrel-firstrun, onFirstRun is run and the program
        /// goes on. Otherwise nothing happens.
        /// </summary>
        public static void HandleEvents(Action<Version> onInitialInstall = null, Action<Version> onAppUpdate = null, Action<Version> onAppObsoleted = null, Action<Version> onAppUninstall = null, Action onFirstRun = null)
        {
            var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            if (args.Length == 0)
                return;

            if (args[0] == "--squirrel-firstrun")
            {
                onFirstRun?.Invoke();
                return;
            }

            Action<Version> hook;
            switch (args[0])
            {
                case "--squirrel-install": hook = onInitialInstall; break;
                case "--squirrel-updated": hook = onAppUpdate; break;
                case "--squirrel-obsolete": hook = onAppObsoleted; break;
                case "--squirrel-uninstall": hook = onAppUninstall; break;
                default: return;
            }
            if (args.Length < 2 || !SemanticVersion.TryParse(args[1], out var version))
                return;

            hook?.Invoke(version.Version);
            Environment.Exit(0);
        }
    }
}
