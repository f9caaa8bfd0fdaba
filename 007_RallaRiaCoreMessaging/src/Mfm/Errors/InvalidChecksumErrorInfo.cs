/*
 * Builds a checksum-mismatch error. Both bytes are rendered as hex in the technical text, and the
 * user text and resolution are the shared sync-error resources.
 */
using RallaRia.Core.Properties;
using RallaRia.Core.Util;

namespace RallaRia.Core.Messaging.Mfm.Errors
{
    public class InvalidChecksumErrorInfo : ErrorInfo
    {
        public InvalidChecksumErrorInfo(byte expectedChecksum, byte actualChecksum) :
            base(ErrorId.InvalidChecksumError, string.Format(Resources.MfmSyncUserError, Resources.MfmName))
        {
            // The actual checksum fills the first placeholder and the expected checksum fills the
            // third, with `Resources.MfmName` between them.
            TechnicalError = string.Format(Resources.MfmInvalidChecksumTechnicalError,
                ConverterUtil.ToHexString(actualChecksum), Resources.MfmName,
                ConverterUtil.ToHexString(expectedChecksum));
            PossibleResolution = string.Format(Resources.MfmSyncErrorPossibleResolution, Resources.MfmName);

        }
    }
}
