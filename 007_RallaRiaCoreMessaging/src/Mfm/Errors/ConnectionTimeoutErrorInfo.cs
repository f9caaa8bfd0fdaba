/*
 * Builds the connection-timeout error from resource format strings, with `Resources.MfmName` put
 * into both the user text and the resolution text.
 */
using RallaRia.Core.Properties;

namespace RallaRia.Core.Messaging.Mfm.Errors
{
    public class ConnectionTimeoutErrorInfo : ErrorInfo
    {
        public ConnectionTimeoutErrorInfo() :
            base(ErrorId.ConnectionTimeoutError, string.Format(Resources.MfmConnectionUserError, Resources.MfmName))
        {
            PossibleResolution = string.Format(Resources.MfmConnectionErrorPossibleResolution, Resources.MfmName);
        }
    }
}
