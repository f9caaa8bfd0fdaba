// Stand-in for RallaRia.Core.IO.JdBinaryWriter (the display maker's SDK is not served): writes
// big-endian values to a stream and keeps a running checksum of the bytes written.
using System;
using System.IO;

namespace RallaRia.Core.IO
{
    /// <summary>
    /// Writes bytes and 2-byte values (most significant byte first) to a stream. Checksum is the
    /// sum of every byte written since the writer was made or ResetChecksum was called.
    /// </summary>
    public class JdBinaryWriter : IDisposable
    {
        private readonly Stream _stream;

        public int Checksum { get; private set; }

        public JdBinaryWriter(Stream stream)
        {
            _stream = stream;
        }

        public void ResetChecksum()
        {
            Checksum = 0;
        }

        public void Write(byte value)
        {
            _stream.WriteByte(value);
            Checksum += value;
        }

        public void Write(short value)
        {
            Write((byte)(value >> 8));
            Write((byte)value);
        }

        public void Write(byte[] values)
        {
            _stream.Write(values, 0, values.Length);
            foreach (var value in values)
            {
                Checksum += value;
            }
        }

        public void Dispose()
        {
            _stream.Flush();
        }
    }
}
