/*
 * Wraps an unexpected connection exception, placing its `Message` into the user text. A null
 * exception throws before the base constructor runs.
 */
using System;
using RallaRia.Core.Properties;

namespace RallaRia.Core.Messaging.Mfm.Errors
{
    public class UnknownConnectionErrorInfo : ErrorInfo
    {
        public UnknownConnectionErrorInfo(Exception x) :
            base(ErrorId.UnknownConnectionError,
                string.Format(Resources.MfmUnexpectedConnectionUserError, Resources.MfmName, x.Message))
        {
            PossibleResolution = string.Format(Resources.MfmSyncErrorPossibleResolution, Resources.MfmName);
        }
    }
}
