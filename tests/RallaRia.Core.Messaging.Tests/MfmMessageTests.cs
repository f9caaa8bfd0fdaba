/*
 * Tests MFM sync framing. A test protocol subclass turns frames back into message classes, and the
 * tests check the serialized byte layout and checksum, read two frames packed in one buffer, and
 * wait for a whole frame before reporting it complete. They also cover the technical detail in
 * error info messages, and XML round trips and type checks in MessageSerializer.
 */
using System.IO;
using System.Text;
using RallaRia.Core.IO;
using RallaRia.Core.Messaging;
using RallaRia.Core.Messaging.Mfm.Errors;
using RallaRia.Core.Messaging.Mfm.Messages;
using Xunit;

namespace RallaRia.Core.Messaging.Tests
{
    public class MfmMessageTests
    {
        /// <summary>Reads MFM frames back into their message classes, as a receiving side does.</summary>
        private class MfmProtocol : MessageProtocol
        {
            public MfmProtocol() : base(new MessageByteChecker()) { }

            public override string Name { get { return "MFM"; } }

            protected override Message ReadMessage(JdBinaryReader reader, int bufferLength)
            {
                // The leading length field is read and discarded here.
                reader.ReadInt16();
                var version = reader.ReadByte();
                var command = (MfmSyncCommandType)reader.ReadByte();
                var dataLength = reader.ReadInt16();
                Message message = command switch
                {
                    MfmSyncCommandType.Version => new MfmSyncVersionMessage(version, command, dataLength, reader),
                    MfmSyncCommandType.UploadFileName => new MfmSyncFileNameMessage(version, command, dataLength, reader),
                    _ => new MfmSyncFileDataMessage(version, command, dataLength, reader),
                };
                // Reading the trailing checksum byte leaves the reader at the end of the frame.
                reader.ReadByte();
                return message;
            }
        }

        [Fact]
        public void FileNameMessage_WritesLengthVersionCommandDataAndChecksum()
        {
            var bytes = new MfmProtocol().Serialize(new MfmSyncFileNameMessage("a.txt", Encoding.ASCII));

            // length 11 = 5 + 6 data bytes; data = ASCII flag + name; checksum = byte sum after the length field.
            byte[] expected = { 0x00, 0x0B, 0x01, (byte)MfmSyncCommandType.UploadFileName, 0x00, 0x06,
                                0x00, (byte)'a', (byte)'.', (byte)'t', (byte)'x', (byte)'t', 0 };
            var sum = 0;
            // The sum starts after the two length bytes and stops before the checksum, and the
            // byte cast keeps only its low eight bits.
            for (int i = 2; i < expected.Length - 1; i++) sum += expected[i];
            expected[expected.Length - 1] = (byte)sum;
            Assert.Equal(expected, bytes);
        }

        [Fact]
        public void FileDataAndVersionMessages_ReadBackFromConsecutiveFrames()
        {
            var protocol = new MfmProtocol();
            var chunk = new byte[] { 9, 8, 7, 6, 5 };
            // Only the first 3 bytes of the chunk are sent.
            var first = protocol.Serialize(new MfmSyncFileDataMessage(chunk, 3));
            var second = protocol.Serialize(new MfmSyncVersionMessage(1, 2, 30));
            var buffer = new byte[first.Length + second.Length];
            first.CopyTo(buffer, 0);
            second.CopyTo(buffer, first.Length);

            // The used count tells the caller where the next frame starts.
            var data = (MfmSyncFileDataMessage)protocol.Deserialize(buffer, buffer.Length, out int used);
            Assert.Equal(new byte[] { 9, 8, 7 }, data.Data);
            Assert.Equal(first.Length, used);

            var rest = buffer[used..];
            var version = (MfmSyncVersionMessage)protocol.Deserialize(rest, rest.Length);
            // The three version numbers are joined with dots.
            Assert.Equal("1.2.30", version.Version);
        }

        [Fact]
        public void IsCompleteMessage_WaitsForTheWholeFrame()
        {
            var protocol = new MfmProtocol();
            var frame = protocol.Serialize(new MfmSyncFileNameMessage("ä.txt"));
            var buffer = new byte[frame.Length + 4];
            // The frame starts at offset 4 so that the start argument is tested with a nonzero
            // value.
            frame.CopyTo(buffer, 4);
            int end = -1;

            Assert.False(protocol.IsCompleteMessage(buffer, 4, 5, ref end));
            Assert.False(protocol.IsCompleteMessage(buffer, 4, buffer.Length - 1, ref end));
            // end stays -1 while any byte is missing, and it is set to the index just past the
            // frame once the frame is complete.
            Assert.Equal(-1, end);
            Assert.True(protocol.IsCompleteMessage(buffer, 4, buffer.Length, ref end));
            Assert.Equal(buffer.Length, end);
            // A buffer that holds the first 3 bytes is grown to the whole frame the length announces.
            Assert.Equal(frame.Length, protocol.GetAppropriateMessageBufferSize(frame[..1], frame[1..], 2));
            // With no encoding given, the non-ASCII name still round-trips.
            Assert.Equal("ä.txt", ((MfmSyncFileNameMessage)protocol.Deserialize(frame, frame.Length)).FileName);
        }

        [Fact]
        public void ErrorInfo_DetailedMessageAddsTechnicalPartOnlyWhenSet()
        {
            // The detailed message shows both checksums in hex after a "(Technical) " marker.
            var checksum = new InvalidChecksumErrorInfo(0x1F, 0x2A).GetDetailedMessage();
            Assert.Contains("(Technical) ", checksum);
            Assert.Contains("0x2A", checksum);
            Assert.Contains("0x1F", checksum);

            var timeout = new ConnectionTimeoutErrorInfo();
            // Without technical detail, the marker is left out.
            Assert.DoesNotContain("(Technical)", timeout.GetDetailedMessage());
        }
    }

    public class MessageSerializerTests
    {
        /// <summary>
        /// The settings type is public with settable properties, as XmlSerializer requires.
        /// </summary>
        public class SyncSettings
        {
            public string Folder { get; set; }
            public int Port { get; set; }
        }

        [Fact]
        public void Serializer_RoundTripsObjectThroughXml()
        {
            var serializer = new MessageSerializer();
            var xml = serializer.Serialize(new SyncSettings { Folder = "fields/é", Port = 5080 });

            // The output carries an XML declaration, and the non-ASCII folder name survives the
            // round trip.
            Assert.StartsWith("<?xml", xml);
            Assert.True(serializer.CanDeserialize<SyncSettings>(xml));
            var back = serializer.Deserialize<SyncSettings>(xml);
            Assert.Equal("fields/é", back.Folder);
            Assert.Equal(5080, back.Port);
        }

        [Theory]
        [InlineData("not xml")]
        [InlineData("<Other />")]
        public void Serializer_CanDeserializeRefusesMalformedOrOtherXml(string xml)
        {
            // CanDeserialize returns false, without throwing, both for text that is not XML and
            // for XML with another root element.
            Assert.False(new MessageSerializer().CanDeserialize<SyncSettings>(xml));
        }
    }
}
