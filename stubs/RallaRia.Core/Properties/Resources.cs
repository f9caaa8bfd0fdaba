// Stand-in for RallaRia.Core.Properties.Resources (the display maker's SDK is not served): the
// MFM error texts, written here as plain English format strings.
namespace RallaRia.Core.Properties
{
    public static class Resources
    {
        public static string MfmName
        {
            get { return "MFM"; }
        }

        /// <summary>{0}: software name.</summary>
        public static string InvalidSoftwareResponseUserError
        {
            get { return "{0} answered with a software version that is not supported."; }
        }

        /// <summary>{0}: MFM name.</summary>
        public static string MfmConnectionUserError
        {
            get { return "The connection to {0} timed out."; }
        }

        /// <summary>{0}: MFM name.</summary>
        public static string MfmConnectionErrorPossibleResolution
        {
            get { return "Check that {0} is running and can be reached on the network, then try again."; }
        }

        /// <summary>{0}: received checksum (hex), {1}: MFM name, {2}: expected checksum (hex).</summary>
        public static string MfmInvalidChecksumTechnicalError
        {
            get { return "Received checksum 0x{0} from {1}, expected 0x{2}."; }
        }

        /// <summary>{0}: response command, {1}: MFM name, {2}: command sent.</summary>
        public static string MfmInvalidResponseTechnicalError
        {
            get { return "Received a {0} response from {1} to a {2} command."; }
        }

        /// <summary>{0}: MFM name or software name.</summary>
        public static string MfmInvalidSoftwareErrorPossibleResolution
        {
            get { return "Update {0} to a supported version, then try again."; }
        }

        /// <summary>{0}: MFM name, {1}: reported version.</summary>
        public static string MfmInvalidSoftwareResponseUserError
        {
            get { return "{0} reported software version {1}, which is not supported."; }
        }

        /// <summary>{0}: MFM name.</summary>
        public static string MfmNoAddressFoundUserError
        {
            get { return "No network address was found for {0}."; }
        }

        /// <summary>{0}: MFM name, {1}: wait time in milliseconds.</summary>
        public static string MfmNoResponseReceivedTechnicalError
        {
            get { return "No response was received from {0} within {1} ms."; }
        }

        /// <summary>{0}: MFM name, {1}: command sent.</summary>
        public static string MfmNoResponseTechnicalError
        {
            get { return "{0} did not respond to the {1} command."; }
        }

        /// <summary>{0}: MFM name.</summary>
        public static string MfmSyncErrorPossibleResolution
        {
            get { return "Check that {0} is running and connected, then sync again."; }
        }

        /// <summary>{0}: MFM name.</summary>
        public static string MfmSyncUserError
        {
            get { return "Syncing files with {0} failed."; }
        }

        /// <summary>{0}: MFM name, {1}: exception message.</summary>
        public static string MfmUnexpectedConnectionUserError
        {
            get { return "An unexpected error occurred while connecting to {0}: {1}"; }
        }

        /// <summary>{0}: MFM name, {1}: exception message.</summary>
        public static string MfmUnexpectedSyncUserError
        {
            get { return "An unexpected error occurred while syncing files with {0}: {1}"; }
        }
    }
}
