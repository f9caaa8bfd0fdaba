using System;
using System.IO;
using System.Reflection;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Version texts of the installed program for display and the window title.
    /// </summary>
    public static class InstalledProgramsHelper
    {
        /// <summary>
        /// A version as shown to the user, "major.minor.build" (e.g. "3.2.15"); with no version
        /// given, the running program's.
        /// </summary>
        public static string GetVersionForDisplay(Version version = null)
        {
            version = version ?? Assembly.GetEntryAssembly()?.GetName().Version;
            if (version == null)
                return string.Empty;
            return version.Build < 0 ? version.ToString(2) : version.ToString(3);
        }

        /// <summary>
        /// The window title: product, version and the open file. showFullPath gives the file's
        /// whole path, otherwise only its name.
        /// </summary>
        public static string GetVersionForTitle(string filename, bool showFullPath)
        {
            var title = $"{Assembly.GetEntryAssembly().AssemblyProductRemote()} v{GetVersionForDisplay()}";
            if (string.IsNullOrWhiteSpace(filename))
                return title;
            return title + " - " + (showFullPath ? filename : Path.GetFileName(filename));
        }
    }
}
