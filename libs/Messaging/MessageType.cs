namespace Messaging
{
    /// <summary>
    /// The kind of a notification: a note for the user, an error, or a system message between parts
    /// of the program.
    /// </summary>
    public enum MessageType
    {
        Info,
        Error,
        System
    }
}
