/*
 * Tests the world file reader in three ways: loading six numeric lines into the affine pixel size,
 * rotation and origin, parsing under a culture whose decimal separator is a comma, and listing
 * candidate world file paths for an image path. Each test builds its own input as a temporary file
 * or a string array and checks the parsed properties directly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using GeoImageLib.GeoImages;
using Xunit;

namespace GeoImageLib.Tests
{
    public class WorldFileTests
    {
        [Fact]
        public void Load_ReadsPixelSizeRotationAndOriginFromTheSixLines()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tfw");
            // The lines follow world file order; the assertions show that line two becomes
            // YRotation and line three becomes XRotation, not the other way round.
            File.WriteAllLines(path, new[] { "0.5", "0.1", "0.2", "-0.5", "500000.25", "6000000.75" });
            try
            {
                var wf = WorldFile.Load(path);

                Assert.Equal(0.5, wf.XScale);
                Assert.Equal(0.1, wf.YRotation);
                Assert.Equal(0.2, wf.XRotation);
                Assert.Equal(-0.5, wf.YScale);
                Assert.Equal(500000.25, wf.XOrigin);
                Assert.Equal(6000000.75, wf.YOrigin);
            }
            finally
            {
                // Deleting in finally removes the temporary file even when an assertion throws.
                File.Delete(path);
            }
        }

        [Fact]
        public void ParseWorldFile_ReadsDecimalPointsUnderACommaCulture_AndCommaFilesWrittenThere()
        {
            var saved = CultureInfo.CurrentCulture;
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            // Both separators are swapped so that a parser following the current culture would
            // misread "0.5"; the test expects such files to still give 0.5.
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            try
            {
                CultureInfo.CurrentCulture = comma;
                var wf = WorldFile.ParseWorldFile(new[] { "0.5", "0", "0", "-0.5", "500000.25", "6000000.75" });

                Assert.Equal(0.5, wf.XScale);
                Assert.Equal(500000.25, wf.XOrigin);
                // A file written under the comma culture, with "-0,5", must also parse, so the
                // reader accepts both decimal separators.
                Assert.Equal(-0.5, WorldFile.ParseWorldFile(new[] { "0,5", "0", "0", "-0,5", "1", "2" }).YScale);
            }
            finally
            {
                // The thread culture is restored so later tests on the same thread parse numbers
                // normally.
                CultureInfo.CurrentCulture = saved;
            }
        }

        [Fact]
        public void WorldFileCandidates_FollowTheImageExtensionInOrder_AndUnknownTypesHaveNone()
        {
            // Only file names are compared, so the folder does not matter; the upper-case "JPG"
            // still yields lower-case "jgw" first, so the extension match ignores case.
            var candidates = WorldFile.GetWorldFilePathFromImagePath(Path.Combine("maps", "farm.JPG")).Select(Path.GetFileName);

            Assert.Equal(new[] { "farm.jgw", "farm.jpw", "farm.wld", "farm.world" }, candidates);
            Assert.True(WorldFile.CanProcess("farm.Tiff"));
            Assert.False(WorldFile.CanProcess("farm.txt"));
            // An unknown image type returns null, not an empty sequence.
            Assert.Null(WorldFile.GetWorldFilePathFromImagePath("farm.txt"));
        }
    }
}
