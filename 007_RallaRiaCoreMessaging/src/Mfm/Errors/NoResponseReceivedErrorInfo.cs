/*
 * Builds a sync error for a reply that never came. The timeout in milliseconds is placed into the
 * technical text after `Resources.MfmName`.
 */
using RallaRia.Core.Properties;

namespace RallaRia.Core.Messaging.Mfm.Errors
{
    public class NoResponseReceivedErrorInfo : ErrorInfo
    {
        public NoResponseReceivedErrorInfo(int timeoutInMilliseconds) :
            base(ErrorId.NoResponseReceivedError, string.Format(Resources.MfmSyncUserError, Resources.MfmName))
        {
            TechnicalError = string.Format(Resources.MfmNoResponseReceivedTechnicalError, Resources.MfmName,
                timeoutInMilliseconds);
            PossibleResolution = string.Format(Resources.MfmSyncErrorPossibleResolution, Resources.MfmName);
        }
    }
}
