using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommonLib;
using UnlockLib.HelperCode;

namespace UnlockLib
{
    /// <summary>
    /// Licence activation: this machine's id and the unlock request to the licence server.
    /// </summary>
    public static class UnlockCodeHelper
    {
        /// <summary>
        /// The answer to every unlock request: the licence server, the only place an unlock code
        /// can be confirmed, cannot be reached.
        /// </summary>
        internal const string SERVER_UNREACHABLE_MESSAGE = "The licence server cannot be reached, so the unlock code could not be confirmed.";
        internal const string NO_CODE_MESSAGE = "No unlock code was entered.";

        private static readonly Lazy<string> _calculatedMachineId = new Lazy<string>(calculateMachineId, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// A fingerprint of this machine (64 hex digits), the same on every run. Worked out on first
        /// use and kept; it is also the key of the saved credentials file.
        /// </summary>
        public static string CalculatedMachineId => _calculatedMachineId.Value;

        /// <summary>
        /// Asks the licence server to confirm the unlock code in details for this machine. On a
        /// confirmation the server's answer would be saved through saveCredentials; the server
        /// cannot be reached, so every request is refused: the returned text says why (null would
        /// mean success) and nothing is saved.
        /// </summary>
        public static Task<string> TryUnlockAsync(UnlockDetailsSnapshot details, Action<UnlockDetailsSnapshot> saveCredentials, UnlockDetailsSnapshot storedDetails, bool isFromDevice)
        {
            if (details == null)
                throw new ArgumentNullException(nameof(details));

            if (string.IsNullOrWhiteSpace(details.UnlockCode))
                return Task.FromResult(NO_CODE_MESSAGE);

            Telemetry.Info("Unlock refused", ("Reason", "licence server unreachable"), ("From device", isFromDevice),
                ("Code changed", storedDetails == null || storedDetails.UnlockCode != details.UnlockCode));
            return Task.FromResult(SERVER_UNREACHABLE_MESSAGE);
        }

        private static string calculateMachineId()
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(SystemProfile.MachineTraits()));
            return Convert.ToHexString(hash);
        }
    }
}
