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
