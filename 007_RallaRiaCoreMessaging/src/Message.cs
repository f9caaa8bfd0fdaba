using RallaRia.Core.IO;

namespace RallaRia.Core.Messaging
{
    /// <summary>
    /// Base of every message: Write starts a fresh checksum on the writer, then the subclass writes
    /// its frame in WriteImpl.
    /// </summary>
    public abstract class Message
    {
        public abstract string Name { get; }

        public void Write(JdBinaryWriter writer)
        {
            writer.ResetChecksum();
            WriteImpl(writer);
        }

        protected abstract void WriteImpl(JdBinaryWriter writer);
    }
}
