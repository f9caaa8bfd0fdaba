// Stand-in for RallaRia.Core.Util.ConverterUtil (the display maker's SDK is not served): byte
// conversions in the SDK's byte order (most significant byte first).
using System;

namespace RallaRia.Core.Util
{
    public static class ConverterUtil
    {
        /// <summary>
        /// Reads length bytes from startIndex, most significant first, into a 16-bit value.
        /// </summary>
        public static short ToInt16(byte[] bytes, int startIndex, int length)
        {
            int value = 0;
            for (int i = startIndex; i < startIndex + length; i++)
            {
                value = (value << 8) | bytes[i];
            }
            return (short)value;
        }

        public static byte[] ToBytes(short value)
        {
            return new[] { (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// Two upper-case hex digits, e.g. 0x1F gives "1F".
        /// </summary>
        public static string ToHexString(byte value)
        {
            return value.ToString("X2");
        }
    }
}
