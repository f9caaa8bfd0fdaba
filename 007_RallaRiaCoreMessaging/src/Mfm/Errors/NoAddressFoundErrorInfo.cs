/*
 * Builds the error for an address that could not be found, reusing the connection-error resolution
 * text with `Resources.MfmName`.
 */
using RallaRia.Core.Properties;

namespace RallaRia.Core.Messaging.Mfm.Errors
{
    public class NoAddressFoundErrorInfo : ErrorInfo
    {
        public NoAddressFoundErrorInfo() :
            base(ErrorId.NoAddressFoundError, string.Format(Resources.MfmNoAddressFoundUserError, Resources.MfmName))
        {
            PossibleResolution = string.Format(Resources.MfmConnectionErrorPossibleResolution, Resources.MfmName);

        }
    }
}
