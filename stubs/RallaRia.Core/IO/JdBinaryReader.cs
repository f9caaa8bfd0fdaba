// Stand-in for RallaRia.Core.IO.JdBinaryReader (the display maker's SDK is not served): a
// BinaryReader that reads 2-byte values most significant byte first, as JdBinaryWriter writes them.
using System.IO;

namespace RallaRia.Core.IO
{
    public class JdBinaryReader : BinaryReader
    {
        public JdBinaryReader(Stream stream) :
            base(stream)
        {
        }

        public override short ReadInt16()
        {
            var bytes = ReadBytes(2);
            if (bytes.Length < 2)
            {
                throw new EndOfStreamException();
            }
            return (short)((bytes[0] << 8) | bytes[1]);
        }
    }
}
