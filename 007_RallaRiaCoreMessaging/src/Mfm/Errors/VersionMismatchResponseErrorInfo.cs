/*
 * Reports a version mismatch using the given software name instead of `Resources.MfmName`. It
 * shares `ErrorId.InvalidSoftwareResponseError`, so `Id` alone cannot tell it apart.
 */
using RallaRia.Core.Properties;

namespace RallaRia.Core.Messaging.Mfm.Errors
{
    public class VersionMismatchResponseErrorInfo : ErrorInfo
    {
        public VersionMismatchResponseErrorInfo(string softwareName) :
            base(ErrorId.InvalidSoftwareResponseError, string.Format(Resources.InvalidSoftwareResponseUserError, softwareName))
        {
            PossibleResolution = string.Format(Resources.MfmInvalidSoftwareErrorPossibleResolution, softwareName);
        }
    }
}
