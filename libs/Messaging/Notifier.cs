using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Messaging
{
    /// <summary>
    /// The program-wide publish/subscribe hub. Info and Error notes go to the trace log; System
    /// messages go to SystemNotification unless their subtype is muted.
    /// </summary>
    public static class Notifier
    {
        private static readonly object _lock = new object();
        private static readonly HashSet<MessageSubtype> _disabledSubtypes = new HashSet<MessageSubtype>();

        /// <summary>
        /// System messages between parts of the program.
        /// </summary>
        public static event NotificationHandler SystemNotification;

        public static void Info(string text)
        {
            Trace.WriteLine("Info: " + text);
        }

        public static void Error(string text, Exception exception)
        {
            Trace.WriteLine(exception == null ? "Error: " + text : $"Error: {text} ({exception.Message})");
        }

        /// <summary>
        /// Sends a system message of the subtype. A change of a layer's data or graphics is a change of
        /// the project too, so it is followed by a VariableChanged message.
        /// </summary>
        public static void System(MessageSubtype subtype, object sender)
        {
            send(subtype);
            if (subtype == MessageSubtype.DataCollectorChanged || subtype == MessageSubtype.GraphicsChanged)
            {
                send(MessageSubtype.VariableChanged);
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

        private static void send(MessageSubtype subtype)
        {
            if (!IsSystemNotificationEnabled(subtype))
                return;
            SystemNotification?.Invoke(new Message(subtype));
        }
    }
}
