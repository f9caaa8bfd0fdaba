/*
 * Base MFM sync message. It writes a frame of total length, protocol version, command type,
 * command data and a closing checksum byte. Subclasses change only the data section, by overriding
 * `WriteCommandData` and `CommandDataLength`; the base writes an empty two-byte count.
 */
using RallaRia.Core.IO;

namespace RallaRia.Core.Messaging.Mfm.Messages
{
    public class MfmSyncMessage : Message
    {
        public const byte MessageVersion = 1;

        public MfmSyncCommandType CommandType { get; private set; }

        public MfmSyncMessage(MfmSyncCommandType commandType)
        {
            CommandType = commandType;
        }

        public override string Name
        {
            get { return string.Format("MFM {0} Message", CommandType); }
        }

        public short Length
        {
            // Five plus the subclass's data length. For example, a version message reporting 6
            // gives 11, and the base message gives 5.
            get { return (short)(5 + CommandDataLength); }
        }

        protected override void WriteImpl(JdBinaryWriter writer)
        {
            writer.Write(Length);
            writer.Write(MessageVersion);
            writer.Write((byte)CommandType);
            WriteCommandData(writer);
            // The closing byte is the writer's `Checksum` value minus `Length`, truncated to a
            // byte. It must be written last, after all other fields.
            writer.Write((byte)(writer.Checksum - Length));
        }

        protected virtual void WriteCommandData(JdBinaryWriter writer)
        {
            writer.Write((short)0);
        }

        protected virtual short CommandDataLength
        {
            get { return 0; }
        }
    }
}
