/*
 * Wraps an unexpected sync exception, placing its `Message` into the user text and using the
 * shared sync resolution. A null exception throws.
 */
using System;
using RallaRia.Core.Properties;

namespace RallaRia.Core.Messaging.Mfm.Errors
{
    public class UnknownSyncErrorInfo : ErrorInfo
    {
        public UnknownSyncErrorInfo(Exception x) :
            base(ErrorId.UnknownSyncError, string.Format(Resources.MfmUnexpectedSyncUserError, Resources.MfmName, x.Message))
        {
            PossibleResolution = string.Format(Resources.MfmSyncErrorPossibleResolution, Resources.MfmName);
        }
    }
}
