/*
 * Builds a software-response error whose user text embeds the rejected version string together
 * with `Resources.MfmName`. No technical text is set, so the detailed message is only the user
 * text and the resolution.
 */
using RallaRia.Core.Properties;

namespace RallaRia.Core.Messaging.Mfm.Errors
{
    public class InvalidSoftwareResponseErrorInfo : ErrorInfo
    {
        public InvalidSoftwareResponseErrorInfo(string invalidVersion) :
            base(ErrorId.InvalidSoftwareResponseError, string.Format(Resources.MfmInvalidSoftwareResponseUserError, Resources.MfmName, invalidVersion))
        {
            PossibleResolution = string.Format(Resources.MfmInvalidSoftwareErrorPossibleResolution, Resources.MfmName);

        }
    }
}
