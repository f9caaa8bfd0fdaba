/*
 * File-content upload message. It holds a payload trimmed to an exact length, built either from a
 * caller's array or by reading `commandLength` bytes from a stream. `Data` exposes the stored
 * array directly.
 */
using System;
using System.IO;

namespace RallaRia.Core.Messaging.Mfm.Messages
{
    public class MfmSyncFileDataMessage : MfmSyncDataMessage
    {
        public MfmSyncFileDataMessage(byte[] data, int length) :
            base(MfmSyncCommandType.UploadFileData, GetFileCommandData(data, length))
        {
        }

        public MfmSyncFileDataMessage(byte[] data) :
            this(data, data.Length)
        {
        }

        /// <summary>
        /// Decoding constructor. The `version` argument is not used; only `commandLength` and the
        /// reader determine the payload.
        /// </summary>
        public MfmSyncFileDataMessage(byte version, MfmSyncCommandType commandType, short commandLength, BinaryReader reader) :
                        base(commandType, GetFileCommandData(commandLength, reader))
        {
        }

        public byte[] Data
        {
            get { return CommandData; }
        }

        private static byte[] GetFileCommandData(short commandLength, BinaryReader reader)
        {
            // If the stream ends early, `ReadBytes` returns fewer bytes than requested, and the
            // copy below then throws `ArgumentException`.
            return GetFileCommandData(reader.ReadBytes(commandLength), commandLength);
        }

        /// <summary>
        /// When `length` equals the array length, the caller's array itself becomes the payload, so
        /// later changes to it show through `Data`. Otherwise the first `length` bytes are copied;
        /// for example, a 10-byte array with `length` 4 yields 4 bytes.
        /// </summary>
        private static byte[] GetFileCommandData(byte[] data, int length)
        {
            if (length == data.Length)
            {
                return data;
            }

            var newData = new byte[length];
            Array.Copy(data, newData, length);

            return newData;
        }

        /// <summary>
        /// Reports the actual payload size. `MfmSyncMessage.Length` therefore equals 5 plus the
        /// number of file bytes.
        /// </summary>
        protected override short CommandDataLength
        {
            get { return (short)Data.Length; }
        }
    }
}
