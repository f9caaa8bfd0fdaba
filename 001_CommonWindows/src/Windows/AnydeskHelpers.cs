/*
 * Finds the AnyDesk executable, runs it with one command-line argument and reads its trimmed
 * output to get the online status and the ID. Both queries go through ask, whose null means
 * AnyDesk is missing or could not be started. DownloadAndInstall works apart from them: it streams
 * the installer into the temp folder while reporting a percentage, then runs it elevated and waits
 * for it to finish.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using NGettext.Wpf;

namespace CommonWindows.Windows
{
    /// <summary>
    /// Remote support through AnyDesk: asks the installed AnyDesk for its status and ID on its command
    /// line, and downloads and installs it.
    /// </summary>
    public static class AnydeskHelpers
    {
        private const string DOWNLOAD_URL = "https://download.anydesk.com/AnyDesk.exe";

        private static string installedExecutable()
        {
            // The x86 program folder is checked first, so its copy wins when both folders hold
            // one; null when neither does.
            return new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }
                   .Select(f => Path.Combine(Environment.GetFolderPath(f), "AnyDesk", "AnyDesk.exe"))
                   .FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// What AnyDesk prints for the argument, or null when it is not installed or can't be run.
        /// </summary>
        private static string ask(string argument)
        {
            var executable = installedExecutable();
            if (executable == null)
                return null;

            try
            {
                using (var process = Process.Start(new ProcessStartInfo(executable, argument)
                                                   {
                                                       UseShellExecute = false,
                                                       RedirectStandardOutput = true,
                                                       CreateNoWindow = true
                                                   }))
                {
                    // The output is read to the end before waiting, so the child can't stall on a
                    // full output pipe; the 10-second limit only bounds the wait after the output
                    // has closed.
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit(10000);
                    return output.Trim();
                }
            }
            catch (Win32Exception)
            {
                return null;
            }
        }

        /// <summary>Whether AnyDesk is installed and online, with a message for the user.</summary>
        public static (bool isOnline, string message) GetAnyDeskOnlineStatus()
        {
            var status = ask("--get-status");
            if (status == null)
                return (false, "Remote support is not installed".@_());
            // Output "Online" in any casing gives (true, "Online"); empty output gives "Offline";
            // any other text is shown to the user as it is.
            if (string.Equals(status, "online", StringComparison.OrdinalIgnoreCase))
                return (true, "Online".@_());
            return (false, string.IsNullOrEmpty(status) ? "Offline".@_() : status);
        }

        /// <summary>The AnyDesk ID, or null when there is none yet.</summary>
        public static string GetAnyDeskID()
        {
            var id = ask("--get-id");
            // Only all-digit output counts as an ID; for example "123 456" holds a space and gives
            // null.
            return !string.IsNullOrEmpty(id) && id.All(char.IsDigit) ? id : null;
        }

        /// <summary>
        /// Downloads AnyDesk, reporting the percentage, and installs it (the user is asked to allow
        /// it; refusing throws Win32Exception 1223).
        /// </summary>
        public static async Task DownloadAndInstall(ProgressChangedEventHandler progress)
        {
            var installer = Path.Combine(Path.GetTempPath(), "AnyDesk.exe");
            using (var client = new HttpClient())
            using (var response = await client.GetAsync(DOWNLOAD_URL, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // With no Content-Length header, length is null, the lifted comparison below is
                // false, and no progress is reported. With 4,000,000 bytes and 2,000,000 done, the
                // report is 50; the product is computed as a long.
                var length = response.Content.Headers.ContentLength;
                using (var source = await response.Content.ReadAsStreamAsync())
                using (var target = File.Create(installer))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, read);
                        done += read;
                        if (length > 0)
                            progress?.Invoke(null, new ProgressChangedEventArgs((int)(done * 100 / length.Value), null));
                    }
                }
            }

            // This is the folder installedExecutable checks first, so later status and ID queries
            // find the new copy.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "AnyDesk");
            // The runas verb only asks for elevation when the shell starts the process, which is
            // why UseShellExecute is true.
            using (var process = Process.Start(new ProcessStartInfo(installer, $"--install \"{folder}\" --start-with-win --create-shortcuts --silent")
                                               {
                                                   UseShellExecute = true,
                                                   Verb = "runas"
                                               }))
            {
                await process.WaitForExitAsync();
            }
        }
    }
}
