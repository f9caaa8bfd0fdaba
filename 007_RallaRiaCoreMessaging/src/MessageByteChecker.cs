using RallaRia.Core.Util;

namespace RallaRia.Core.Messaging
{
    /// <summary>
    /// Framing of messages that start with a 2-byte length counting the bytes after it (the MFM
    /// frame: length, version, command, data, checksum).
    /// </summary>
    public class MessageByteChecker
    {
        public const int LengthFieldSize = 2;

        /// <summary>
        /// True when buffer[startPosition..writePosition) holds a whole frame; endPosition is then
        /// set to the position just past it, where the next frame starts.
        /// </summary>
        public virtual bool IsCompleteMessage(byte[] buffer, int startPosition, int writePosition, ref int endPosition)
        {
            if (writePosition - startPosition < LengthFieldSize)
            {
                return false;
            }

            var messageEnd = startPosition + GetFrameSize(buffer, startPosition);
            if (messageEnd > writePosition)
            {
                return false;
            }

            endPosition = messageEnd;
            return true;
        }

        /// <summary>
        /// Size the message buffer needs so the incoming bytes fit after those already held, and at
        /// least the whole frame its length field announces once that field has arrived.
        /// </summary>
        public virtual int GetAppropriateBufferSize(byte[] currentMessageBuffer, byte[] incomingByteBuffer, int incomingByteCount)
        {
            var currentLength = (currentMessageBuffer == null) ? 0 : currentMessageBuffer.Length;
            var size = currentLength + incomingByteCount;

            var header = new byte[LengthFieldSize];
            var headerCount = 0;
            for (int i = 0; i < currentLength && headerCount < LengthFieldSize; i++)
            {
                header[headerCount++] = currentMessageBuffer[i];
            }
            for (int i = 0; i < incomingByteCount && headerCount < LengthFieldSize; i++)
            {
                header[headerCount++] = incomingByteBuffer[i];
            }

            if (headerCount == LengthFieldSize)
            {
                var frameSize = GetFrameSize(header, 0);
                if (frameSize > size)
                {
                    size = frameSize;
                }
            }
            return size;
        }

        private static int GetFrameSize(byte[] buffer, int startPosition)
        {
            var length = (ushort)ConverterUtil.ToInt16(buffer, startPosition, LengthFieldSize);
            return LengthFieldSize + length;
        }
    }
}
