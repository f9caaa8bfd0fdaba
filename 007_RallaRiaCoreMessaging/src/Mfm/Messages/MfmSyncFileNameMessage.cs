/*
 * Filename upload message. The payload is one encoding flag byte followed by the name's bytes.
 * When a message is decoded from a stream, the flag picks ASCII or UTF-8 to decode the name, and
 * the name is then rebuilt into the same flag-plus-bytes layout. `FileName` reads the flag back to
 * choose the decoder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RallaRia.Core.Messaging.Mfm.Messages
{
    public class MfmSyncFileNameMessage : MfmSyncDataMessage
    {
        /// <summary>
        /// Flag 0 means ASCII. Any other flag value, not only 1, is treated as UTF-8 when reading.
        /// </summary>
        private const byte AsciiEncodingByte = 0;
        private const byte Utf8EncodingByte = 1;

        public string FileName
        {
            get { return GetFileNameFromCommandData(CommandData); }
        }

        public MfmSyncFileNameMessage(string fileName) :
            this(fileName, Encoding.UTF8)
        {
        }

        public MfmSyncFileNameMessage(string fileName, Encoding fileNameEncoding) :
            base(MfmSyncCommandType.UploadFileName, GetFileNameCommandData(fileName, fileNameEncoding))
        {
        }

        public MfmSyncFileNameMessage(byte version, MfmSyncCommandType commandType, short commandLength, BinaryReader reader) :
            base(commandType, GetFileNameCommandData(commandLength, reader))
        {
        }

        /// <summary>
        /// Consumes one flag byte plus `commandLength - 1` name bytes. For example, `commandLength`
        /// 9 reads the flag and an 8-byte name. The decoded string is then re-encoded into a fresh
        /// payload.
        /// </summary>
        private static byte[] GetFileNameCommandData(short commandLength, BinaryReader reader)
        {
            var fileNameByte = reader.ReadByte();
            var encoding = ((fileNameByte == AsciiEncodingByte) ? Encoding.ASCII : Encoding.UTF8);
            return GetFileNameCommandData(encoding.GetString(reader.ReadBytes(commandLength - 1)), encoding);
        }

        private static byte[] GetFileNameCommandData(string fileName, Encoding fileNameEncoding)
        {
            // The comparisons are by reference, so only the `Encoding.ASCII` and `Encoding.UTF8`
            // instances pass. Any other `Encoding` object, even a separately constructed UTF-8
            // one, raises `NotSupportedException`.
            if ((fileNameEncoding != Encoding.ASCII) && (fileNameEncoding != Encoding.UTF8))
            {
                throw new NotSupportedException();
            }

            var fileNameEncodingByte = ((fileNameEncoding == Encoding.ASCII) ? AsciiEncodingByte : Utf8EncodingByte);
            var data = new List<byte> { fileNameEncodingByte };
            data.AddRange(Encoding.UTF8.GetBytes(fileName));
            return data.ToArray();
        }

        /// <summary>
        /// Both constructors store at least the flag byte, so the name array's length of
        /// `CommandData.Length - 1` is never negative. For an empty name it is zero and the result
        /// is an empty string.
        /// </summary>
        private string GetFileNameFromCommandData(IList<byte> data)
        {
            var fileName = new byte[CommandData.Length - 1];
            Array.Copy(CommandData, 1, fileName, 0, CommandData.Length - 1);

            if (data[0] != AsciiEncodingByte)
            {
                return Encoding.UTF8.GetString(fileName);
            }

            return Encoding.ASCII.GetString(fileName);
        }

        /// <summary>
        /// The length is the flag byte plus the name bytes, for example 1 + 8 = 9.
        /// </summary>
        protected override short CommandDataLength
        {
            get { return (short)CommandData.Length; }
        }
    }
}
