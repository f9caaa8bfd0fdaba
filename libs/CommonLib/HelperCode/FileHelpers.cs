using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// File helpers.
    /// </summary>
    public static class FileHelpers
    {
        /// <summary>
        /// Names are cut to this many characters before a suffix is added.
        /// </summary>
        private const int MAX_NAME_LENGTH = 64;

        /// <summary>
        /// The name with every character a file name cannot hold replaced by '_'.
        /// </summary>
        public static string MakeValidFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "_";
            }
            var invalid = Path.GetInvalidFileNameChars();
            var chars = name.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == '/' || chars[i] == '\\')
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// True when the name is not blank and holds no character MakeValidFileName would replace.
        /// </summary>
        public static bool IsValidFileName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && MakeValidFileName(name) == name;
        }

        /// <summary>
        /// The name cut to MAX_NAME_LENGTH characters, followed by " " and the number, e.g. "Line 2".
        /// </summary>
        public static string RestrictNameLengthAndAlwaysAddSuffix(string name, int suffix)
        {
            name = (name ?? string.Empty).Trim();
            if (name.Length > MAX_NAME_LENGTH)
            {
                name = name.Substring(0, MAX_NAME_LENGTH).TrimEnd();
            }
            return name.Length == 0 ? suffix.ToString() : name + " " + suffix;
        }

        /// <summary>
        /// Asks the user for a file to save to, with the dialog's title, default extension and
        /// filter; an empty string when the user cancels.
        /// </summary>
        public static string GetFilenameToSaveTo(string title, string defaultExtension, string filter)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = title,
                DefaultExt = defaultExtension,
                Filter = filter,
                AddExtension = true,
                OverwritePrompt = true,
            };
            return dialog.ShowDialog() == true ? dialog.FileName : string.Empty;
        }

        /// <summary>
        /// Creates a new, empty folder in the user's temporary folder and returns its path.
        /// </summary>
        public static string GetTemporaryDirectory()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }

        public static class Permissions
        {
            /// <summary>
            /// Lets every user of the machine read, write and delete the file, so settings written by
            /// one user (or an installer) can be rewritten by another.
            /// </summary>
            public static void SetFullAccessForAll(string path)
            {
                if (OperatingSystem.IsWindows())
                {
                    var info = new FileInfo(path);
                    var security = info.GetAccessControl();
                    security.AddAccessRule(new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        FileSystemRights.FullControl,
                        AccessControlType.Allow));
                    info.SetAccessControl(security);
                }
                else
                {
                    File.SetUnixFileMode(path,
                        UnixFileMode.UserRead | UnixFileMode.UserWrite |
                        UnixFileMode.GroupRead | UnixFileMode.GroupWrite |
                        UnixFileMode.OtherRead | UnixFileMode.OtherWrite);
                }
            }
        }
    }
}
