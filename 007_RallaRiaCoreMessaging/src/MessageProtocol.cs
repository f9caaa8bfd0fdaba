/*
 * Adapts a byte-level message format to `Message` objects. Framing questions, such as whether a
 * complete message has arrived and how large the buffer should be, go to the `MessageByteChecker`
 * passed in at construction. Decoding wraps the buffer in a stream and calls the subclass's
 * `ReadMessage`. Encoding lets the message write itself to a `JdBinaryWriter` over an in-memory
 * stream.
 */
using System.IO;
using RallaRia.Core.IO;

namespace RallaRia.Core.Messaging
{
    public abstract class MessageProtocol
    {
        /// <summary>
        /// Set once by the constructor. Every framing call delegates to it, so a null checker makes
        /// those methods throw.
        /// </summary>
        public MessageByteChecker MessageByteChecker { get; private set; }
        public abstract string Name { get; }

        protected MessageProtocol(MessageByteChecker messageByteChecker)
        {
            MessageByteChecker = messageByteChecker;
        }

        /// <summary>
        /// Shorthand for checking from the start of the buffer (offset 0) up to `writePosition`.
        /// </summary>
        public bool IsCompleteMessage(byte[] buffer, int writePosition, ref int endPosition)
        {
            return IsCompleteMessage(buffer, 0, writePosition, ref endPosition);
        }

        public bool IsCompleteMessage(byte[] buffer, int startPosition, int writePosition, ref int endPosition)
        {
            return MessageByteChecker.IsCompleteMessage(buffer, startPosition, writePosition, ref endPosition);
        }

        public int GetAppropriateMessageBufferSize(byte[] currentMessageBuffer, byte[] incomingByteBuffer,
                                                   int incomingByteCount)
        {
            return MessageByteChecker.GetAppropriateBufferSize(currentMessageBuffer, incomingByteBuffer,
                                                               incomingByteCount);
        }

        public Message Deserialize(byte[] buffer, int bufferLength)
        {
            int messageLength;
            return Deserialize(buffer, bufferLength, out messageLength);
        }

        /// <summary>
        /// The stream covers the whole array, not just `bufferLength` bytes. Only `ReadMessage`
        /// receives `bufferLength`, so any limit on reading must be enforced there.
        /// </summary>
        public Message Deserialize(byte[] buffer, int bufferLength, out int messageLength)
        {
            using (var memoryStream = new MemoryStream(buffer))
                using (var jdReader = new JdBinaryReader(memoryStream))
                {
                    var message = ReadMessage(jdReader, bufferLength);
                    // The stream position after reading is the number of bytes the message used. A
                    // caller can skip that many bytes to reach any data that follows in the
                    // buffer.
                    messageLength = (int)memoryStream.Position;
                    return message;
                }
        }

        public byte[] Serialize(Message message)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var jdWriter = new JdBinaryWriter(memoryStream))
                {
                    message.Write(jdWriter);
                }

                // `ToArray` runs after the writer's using block has ended. `MemoryStream.ToArray`
                // still returns the contents once the stream is closed.
                return memoryStream.ToArray();
            }
        }

        protected abstract Message ReadMessage(JdBinaryReader reader, int bufferLength);
    }
}
