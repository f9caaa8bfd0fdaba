/*
 * Version-exchange message. The payload is three shorts, major, minor and build, stored as six
 * bytes through `ConverterUtil` and read back from fixed offsets. When decoding, the three values
 * are read from the stream with `BinaryReader` and then re-encoded.
 */
using RallaRia.Core.Util;
using System;
using System.Collections.Generic;
using System.IO;

namespace RallaRia.Core.Messaging.Mfm.Messages
{
    public class MfmSyncVersionMessage : MfmSyncDataMessage
    {
        /// <summary>
        /// Three 2-byte fields. The reported data length stays 6 regardless of the `commandLength`
        /// received.
        /// </summary>
        private const short VersionLength = 6;

        /// <summary>
        /// Major, minor and build occupy bytes 0–1, 2–3 and 4–5 of `CommandData`.
        /// </summary>
        public short Major { get { return ConverterUtil.ToInt16(CommandData, 0, 2); } }
        public short Minor { get { return ConverterUtil.ToInt16(CommandData, 2, 2); } }
        public short Build { get { return ConverterUtil.ToInt16(CommandData, 4, 2); } }

        public MfmSyncVersionMessage(short major, short minor, short build) :
            base(MfmSyncCommandType.Version, GetVersionCommandData(major, minor, build))
        {
        }

        public MfmSyncVersionMessage(byte version, MfmSyncCommandType commandType, short commandLength,
                                     BinaryReader reader)
            : base(commandType, GetVersionCommandData(commandLength, reader))
        {
        }

        public string Version
        {
            get
            {
                // For example, 1, 4 and 12 display as "1.4.12".
                return String.Format("{0}.{1}.{2}", Major, Minor, Build);
            }
        }

        /// <summary>
        /// `commandLength` is ignored and exactly six bytes are read. C# evaluates arguments left
        /// to right, so the first short read becomes major, the second minor and the third build.
        /// </summary>
        private static byte[] GetVersionCommandData(short commandLength, BinaryReader reader)
        {
            return GetVersionCommandData(reader.ReadInt16(), reader.ReadInt16(), reader.ReadInt16());
        }

        private static byte[] GetVersionCommandData(short major, short minor, short build)
        {
            var data = new List<byte>();
            data.AddRange(ConverterUtil.ToBytes(major));
            data.AddRange(ConverterUtil.ToBytes(minor));
            data.AddRange(ConverterUtil.ToBytes(build));
            return data.ToArray();
        }

        protected override short CommandDataLength
        {
            get { return VersionLength; }
        }
    }
}
