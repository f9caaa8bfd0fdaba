namespace RallaRia.Core.Messaging
{
    /// <summary>
    /// Converts objects to and from text.
    /// </summary>
    public interface IMessageSerializer
    {
        string Serialize<T>(T message);

        T Deserialize<T>(string text);

        bool CanDeserialize<T>(string xml);
    }
}
