/*
 * Base for MFM error descriptions. Each subclass passes an id and user text to the constructor and
 * may set a technical detail and a resolution, and `GetDetailedMessage` combines them.
 */
using System;

namespace RallaRia.Core.Messaging.Mfm.Errors
{
    public abstract class ErrorInfo
    {
        public ErrorId Id { get; private set; }
        public string UserError { get; private set; }
        public String TechnicalError { get; protected set; }
        public String PossibleResolution { get; protected set; }

        protected ErrorInfo(ErrorId id, string userError)
        {
            Id = id;
            UserError = userError;
        }

        /// <summary>
        /// Produces the user text, a space, the resolution and a newline, and adds a "(Technical)"
        /// line only when technical text exists. For example, "A", "B", "C" gives "A
        /// B\n\n(Technical) C". A null resolution formats as empty.
        /// </summary>
        public string GetDetailedMessage()
        {
            var detailedMessage = "";
            detailedMessage += String.Format("{0} {1}{2}", UserError, PossibleResolution, Environment.NewLine);

            if (!string.IsNullOrEmpty(TechnicalError))
            {
                detailedMessage += String.Format("{0}(Technical) {1}", Environment.NewLine, TechnicalError);
            }
            return detailedMessage;
        }
    }

}
