using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace UnlockLib.HelperCode
{
    /// <summary>
    /// What the licence code knows of this machine and of the program's run.
    /// </summary>
    public static class SystemProfile
    {
        /// <summary>
        /// Cancelled when the program's main window closes, so long-running licence work can stop.
        /// </summary>
        public static CancellationToken ClosingCancellationToken { get; set; } = CancellationToken.None;

        /// <summary>
        /// The traits that tell this machine from others and stay the same across runs: the
        /// operating system's machine id, the machine name and the processor architecture.
        /// </summary>
        internal static string MachineTraits()
        {
            return string.Join("|", operatingSystemMachineId(), Environment.MachineName, RuntimeInformation.OSArchitecture);
        }

        private static string operatingSystemMachineId()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // Written once when Windows is installed; the 64-bit view is read so a 32-bit
                    // process sees the same value.
                    using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        return key?.GetValue("MachineGuid") as string ?? string.Empty;
                }
                if (File.Exists("/etc/machine-id"))
                    return File.ReadAllText("/etc/machine-id").Trim();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
            }
            return string.Empty;
        }
    }
}
