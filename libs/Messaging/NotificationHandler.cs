/*
 * The signature of SystemNotification subscribers, which receive each unmuted system message.
 */
namespace Messaging
{
    public delegate void NotificationHandler(IMessage message);
}
