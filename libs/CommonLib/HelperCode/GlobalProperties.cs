using System;
using System.IO;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Settings and well-known folders of the program.
    /// </summary>
    public class GlobalProperties
    {
        /// <summary>
        /// The program's machine-wide data folder (caches, browser data), shared by all users.
        /// </summary>
        public static string CommonDataFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorvoRix");

        /// <summary>
        /// The user's settings folder (settings and credentials files are written straight into
        /// it, so reading this creates it when missing).
        /// </summary>
        public static string GlobalSettingsPath
        {
            get
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvoRix");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Where the user's sign-in tokens for the cloud are kept (a folder of the settings folder).
        /// </summary>
        public static string CookieFolder => Path.Combine(GlobalSettingsPath, "Cookies");

        /// <summary>
        /// The temporary folder a shapefile export leaves its zip in for the cloud upload.
        /// </summary>
        public static string ShapefileUploadTempFolder => Path.Combine(Path.GetTempPath(), "TorvoRix", "ShapefileUpload");

        /// <summary>
        /// The temporary folder the curve (RCD) export writes to when the curves are uploaded to
        /// the cloud instead of saved.
        /// </summary>
        public static string CurverUploadTempFolder => Path.Combine(Path.GetTempPath(), "TorvoRix", "CurveUpload");

        /// <summary>
        /// The program that is running (the one telemetry was set to at start).
        /// </summary>
        public static SolroraSoftwareNames ApplicationName => Telemetry.ApplicationName;

        public static GlobalProperties Instance { get; } = new GlobalProperties();

        /// <summary>
        /// The folder of the grower/farm/field data.
        /// </summary>
        public string VADataPath { get; set; } = string.Empty;

        /// <summary>
        /// The grower, farm and field last worked on; project files record them in their header.
        /// </summary>
        public string LastGrower { get; set; } = string.Empty;
        public string LastFarm { get; set; } = string.Empty;
        public string LastField { get; set; } = string.Empty;
    }
}
