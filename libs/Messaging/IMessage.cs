/*
 * What subscribers to Notifier's system messages receive; it exposes just the subtype.
 */
namespace Messaging
{
    public interface IMessage
    {
        MessageSubtype Subtype { get; }
    }
}
