/*
 * Base for MFM sync messages that carry a byte payload. The payload lives in `CommandData` and is
 * written as a short byte count followed by the bytes.
 */
using RallaRia.Core.IO;

namespace RallaRia.Core.Messaging.Mfm.Messages
{
    public abstract class MfmSyncDataMessage : MfmSyncMessage
    {
        protected byte[] CommandData { get; set; }

        protected MfmSyncDataMessage(MfmSyncCommandType commandType, byte[] data) :
            base(commandType)
        {
            this.CommandData = data;
        }

        protected override void WriteCommandData(JdBinaryWriter writer)
        {
            // The count is cast to short, so only payloads up to 32767 bytes fit the prefix. A
            // null `CommandData` throws here.
            writer.Write((short)CommandData.Length);
            writer.Write(CommandData);
        }
    }
}
