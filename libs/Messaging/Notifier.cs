using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Messaging
{
    /// <summary>
    /// The program-wide publish/subscribe hub. Info and Error notes go to Notification (and the trace
    /// log); System messages go to SystemNotification unless their subtype is muted.
    /// </summary>
    public static class Notifier
    {
        private static readonly object _lock = new object();
        private static readonly HashSet<MessageSubtype> _disabledSubtypes = new HashSet<MessageSubtype>();

        /// <summary>
        /// Info and error notes for the user.
        /// </summary>
        public static event NotificationHandler Notification;

        /// <summary>
        /// System messages between parts of the program.
        /// </summary>
        public static event NotificationHandler SystemNotification;

        public static void Info(string text)
        {
            var message = new Message(MessageType.Info, MessageSubtype.None, text, null, null);
            Trace.WriteLine(message.ToString());
            Notification?.Invoke(message);
        }

        public static void Error(string text, Exception exception)
        {
            var message = new Message(MessageType.Error, MessageSubtype.None, text, exception, null);
            Trace.WriteLine(message.ToString());
            Notification?.Invoke(message);
        }

        /// <summary>
        /// Sends a system message about sender. A change of a layer's data or graphics is a change of
        /// the project too, so it is followed by a VariableChanged message.
        /// </summary>
        public static void System(MessageSubtype subtype, object sender)
        {
            send(subtype, sender);
            if (subtype == MessageSubtype.DataCollectorChanged || subtype == MessageSubtype.GraphicsChanged)
            {
                send(MessageSubtype.VariableChanged, sender);
            }
        }

        /// <summary>
        /// Mutes (false) or unmutes (true) the system messages of one subtype, e.g. while a project loads.
        /// </summary>
        public static void EnableSystemNotifications(MessageSubtype subtype, bool enable)
        {
            lock (_lock)
            {
                if (enable)
                    _disabledSubtypes.Remove(subtype);
                else
                    _disabledSubtypes.Add(subtype);
            }
        }

        private static bool IsSystemNotificationEnabled(MessageSubtype subtype)
        {
            lock (_lock)
            {
                return !_disabledSubtypes.Contains(subtype);
            }
        }

        private static void send(MessageSubtype subtype, object sender)
        {
            if (!IsSystemNotificationEnabled(subtype))
                return;
            SystemNotification?.Invoke(new Message(MessageType.System, subtype, null, null, sender));
        }
    }
}
