using System;

namespace Messaging
{
    public class Message : IMessage
    {
        public Message(MessageType type, MessageSubtype subtype, string text, Exception exception, object sender)
        {
            Type = type;
            Subtype = subtype;
            Text = text;
            Exception = exception;
            Sender = sender;
        }

        public MessageType Type { get; }

        public MessageSubtype Subtype { get; }

        public string Text { get; }

        public Exception Exception { get; }

        public object Sender { get; }

        public override string ToString()
        {
            return Exception == null ? $"{Type}: {Text ?? Subtype.ToString()}" : $"{Type}: {Text} ({Exception.Message})";
        }
    }
}
