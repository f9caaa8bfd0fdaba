/*
 * Notifier sends one per unmuted system message; its subtype is fixed when built.
 */
namespace Messaging
{
    public class Message : IMessage
    {
        public Message(MessageSubtype subtype)
        {
            Subtype = subtype;
        }

        public MessageSubtype Subtype { get; }
    }
}
