using System;
using System.IO;
using System.Reflection;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Checks that the shared data folder suits the running version.
    /// </summary>
    public static class EnvironmentalUtil
    {
        private const string VERSION_FILE_NAME = "DataVersion.txt";

        /// <summary>
        /// The data folder (GlobalProperties.VADataPath) may be shared over a network by several
        /// installs. Each start records its version there; when a newer version has already used
        /// the folder, the user is told to update, since the files may be in a newer layout.
        /// </summary>
        public static void checkEnviromentalVersion()
        {
            var dataPath = GlobalProperties.Instance.VADataPath;
            var running = Assembly.GetEntryAssembly()?.GetName().Version;
            if (string.IsNullOrWhiteSpace(dataPath) || !Directory.Exists(dataPath) || running == null)
                return;

            var versionFile = Path.Combine(dataPath, VERSION_FILE_NAME);
            try
            {
                if (File.Exists(versionFile) && Version.TryParse(File.ReadAllText(versionFile).Trim(), out var dataVersion) && dataVersion > running)
                {
                    MessageBoxHelper.ShowNonblocking($"The data folder {dataPath} has been used by a newer version ({dataVersion}) than this one ({running}). Please update this program before working with the shared data.", "Data folder version");
                    return;
                }
                File.WriteAllText(versionFile, running.ToString());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Telemetry.TrackException(ex, isCommon: true);
            }
        }
    }
}
