/*
 * Builds an error for a sync command whose reply was missing or of the wrong type. It uses the
 * shared sync user text and resolution, and picks the technical text by whether any response
 * arrived.
 */
using RallaRia.Core.Messaging.Mfm.Messages;
using RallaRia.Core.Properties;

namespace RallaRia.Core.Messaging.Mfm.Errors
{
    public class InvalidResponseErrorInfo : ErrorInfo
    {
        public InvalidResponseErrorInfo(MfmSyncMessage command, MfmSyncMessage response) :
            base(ErrorId.InvalidResponseError, string.Format(Resources.MfmSyncUserError, Resources.MfmName))
        {
            PossibleResolution = string.Format(Resources.MfmSyncErrorPossibleResolution, Resources.MfmName);
            // A null response selects the no-response text, which names only the sent command's
            // type. `command` must be non-null on both branches.
            if (response != null)
            {
                TechnicalError = string.Format(Resources.MfmInvalidResponseTechnicalError, response.CommandType, Resources.MfmName, command.CommandType);
            }
            else
            {
                TechnicalError = string.Format(Resources.MfmNoResponseTechnicalError, Resources.MfmName, command.CommandType);
            }
        }
    }
}
