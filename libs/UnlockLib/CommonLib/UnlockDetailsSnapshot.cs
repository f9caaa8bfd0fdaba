using System;

namespace CommonLib
{
    /// <summary>
    /// The licence details saved for this machine (encrypted with its id): what the user entered
    /// and what the licence server answered when it last confirmed the code.
    /// </summary>
    public class UnlockDetailsSnapshot
    {
        /// <summary>
        /// The expiry of a licence that has none; also written when a licence is released.
        /// </summary>
        public static readonly DateTime DEFAULTLICENSEEXPIRY = DateTime.MinValue;

        public string UnlockCode { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;

        /// <summary>
        /// The licence domain the server confirmed the code for; null when no confirmation is held.
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// When the licence ends (UTC); DEFAULTLICENSEEXPIRY when it has no end set.
        /// </summary>
        public DateTime LicenseExpiry { get; set; } = DEFAULTLICENSEEXPIRY;

        /// <summary>
        /// The licence is a dealer's demonstration licence.
        /// </summary>
        public bool IsDealerDemo { get; set; }

        public bool IsUsingExpiration => LicenseExpiry != DEFAULTLICENSEEXPIRY;

        public bool IsAfterExpiry => DateTime.UtcNow > LicenseExpiry;

        /// <summary>
        /// Whether the licence is in force for the application. A licence is in force only on the
        /// licence server's confirmation, and that server cannot be reached: no confirmation can be
        /// had, so no stored code, domain, date or argument makes this true.
        /// </summary>
        public bool IsActive(SolroraSoftwareNames application)
        {
            return false;
        }

        /// <summary>
        /// Records the licence in use with the telemetry.
        /// </summary>
        public void SetTelemetry()
        {
            Telemetry.Info("Licence", ("Name", Name), ("Domain", Domain), ("Dealer demo", IsDealerDemo), ("Expiry", LicenseExpiry));
        }
    }
}
