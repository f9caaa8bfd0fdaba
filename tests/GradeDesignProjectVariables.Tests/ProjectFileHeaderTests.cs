/*
 * Tests the project file header. It writes a fixed-length block holding the version, compression
 * mode and the grower, farm and field names taken from the GlobalProperties singleton, and it
 * reads that block back. It refuses foreign tags and unknown compression modes, and it checks a
 * hash appended after the file body. The last test checks that backup file names carry exactly one
 * timestamp.
 */
using System.IO;
using System.Linq;
using CommonLib.HelperCode;
using GradeDesignProjectVariables;
using Xunit;

namespace GradeDesignProjectVariables.Tests
{
    public class ProjectFileHeaderTests
    {
        [Fact]
        public void HeaderWrittenAndReadBack_KeepsVersionModeAndGrowerFarmField()
        {
            // The header is built with no names of its own, yet it reads back the singleton's
            // values, so it takes them from this shared instance when written; the values persist
            // for other tests in the process.
            var gp = GlobalProperties.Instance;
            gp.LastGrower = new string('é', 100); // 200 UTF-8 bytes: cut to whole characters within 128
            gp.LastFarm = "Farm";
            gp.LastField = "";
            var header = new ProjectFileHeader { Version = 123, CompressionMode = ProjectFileHeader.CompressionModes.None };

            using var stream = new MemoryStream();
            header.WriteTo(stream);
            // The stream length equals HEADER_LENGTH even with a 200-byte name, so each name field
            // is a fixed size.
            Assert.Equal(ProjectFileHeader.HEADER_LENGTH, stream.Length);

            stream.Position = 0;
            var read = ProjectFileHeader.ReadHeader(stream);
            Assert.Equal(123, read.Version);
            Assert.Equal(ProjectFileHeader.CompressionModes.None, read.CompressionMode);
            // Sixty-four two-byte characters are exactly 128 bytes, so no character is split.
            Assert.Equal(new string('é', 64), read.Grower);
            Assert.Equal("Farm", read.Farm);
            Assert.Equal("", read.Field);
        }

        [Theory]
        [InlineData("PCTGDX", 1)] // another format tag
        [InlineData("PCTGDP", 7)] // unknown compression mode
        public void ReadHeader_RefusesWhatIsNotAProjectHeader(string tag, int mode)
        {
            // The bytes are a six-byte ASCII tag followed by an int32 version of 100 and an int32
            // mode; ReadHeader returns null for these rather than throwing.
            var bytes = System.Text.Encoding.ASCII.GetBytes(tag)
                .Concat(System.BitConverter.GetBytes(100)).Concat(System.BitConverter.GetBytes(mode)).ToArray();
            Assert.Null(ProjectFileHeader.ReadHeader(new MemoryStream(bytes)));
        }

        [Fact]
        public void FileWhoseHashDoesNotMatch_IsRefused()
        {
            using var stream = new MemoryStream();
            new ProjectFileHeader().WriteTo(stream);
            stream.Write(new byte[] { 1, 2, 3, 4, 5 }, 0, 5);
            stream.Position = 0;
            // The hash covers the header and body from position 0; it is then appended at the end,
            // making the layout header, body, hash.
            var hash = ProjectFileHeader.CalculateHash(stream);
            stream.Seek(0, SeekOrigin.End);
            stream.Write(hash, 0, hash.Length);
            var file = stream.ToArray();

            Assert.True(ProjectFileHeader.CheckHash(file));
            // Flipping one body byte two bytes past the header makes the stored hash stale.
            file[ProjectFileHeader.HEADER_LENGTH + 2] ^= 0xFF;
            Assert.False(ProjectFileHeader.CheckHash(file));
            // An array shorter than one hash is refused without throwing.
            Assert.False(ProjectFileHeader.CheckHash(new byte[ProjectFileHeader.HASH_LENGTH - 1]));
        }

        [Theory]
        [InlineData("Farms/site.pctgdp")]
        [InlineData("site.pctgdp_2020-01-01 10-00AM.backup")]
        public void BackupName_CarriesOneStampOnly(string path)
        {
            // A project path in a folder and a name that is already a backup both give the same
            // result: the folder is dropped and the old stamp is replaced rather than a second one
            // appended.
            Assert.Equal("site.pctgdp_2024-05-06 07-08AM.backup", ProjectVariables.DetermineBackupFileName(path, "2024-05-06 07-08AM"));
        }
    }
}
