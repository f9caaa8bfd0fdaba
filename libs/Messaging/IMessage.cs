using System;

namespace Messaging
{
    public interface IMessage
    {
        MessageType Type { get; }

        MessageSubtype Subtype { get; }

        string Text { get; }

        Exception Exception { get; }

        /// <summary>
        /// The object the message is about (a system message's sender).
        /// </summary>
        object Sender { get; }
    }
}
