/*
 * Tests the RCD helpers in three ways: writing a setup of client, farm and field into a newly
 * created GS3 profile and finding it again through that profile's RCD folder, writing the upload
 * metadata JSON beside a shapefile, and working out the curve type of an AB line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JdEicHelpers;
using RallaRia.EIC.ModelsImpl.Factories;
using Xunit;

namespace JdEicHelpers.Tests
{
    public class RcdHelpersTests
    {
        [Fact]
        public void SetupWrittenToNewGs3ProfileIsFoundFromItsRcdFolder()
        {
            // Each run uses its own folder under the temporary path, and finally deletes it even
            // after a failure.
            string root = Path.Combine(Path.GetTempPath(), "JdEicHelpersTests", Guid.NewGuid().ToString("N"));
            try
            {
                var factory = GS3ModelFactory.Create(root, RcdHelpers.HostID, true);
                // Export writes the new setup to disk under the profile named "Bob".
                RcdHelpers.GetSetupStream(factory, "Client A", "Farm B", "Field C", "Bob").Export();

                // The model is found only from the RCD subfolder of that profile.
                var model = RcdHelpers.GetModelForPath(Path.Combine(root, "Bob", "RCD"));
                // Import loads the stream from disk before Setup is read.
                model.SetupStream.Import();

                var setup = model.SetupStream.Setup;
                Assert.Equal("Client A", setup.Clients[0].Name);
                Assert.Equal("Farm B", setup.Farms[0].Name);
                Assert.Equal("Field C", setup.Fields[0].Name);
            }
            finally
            {
                if (Directory.Exists(root))
                    Directory.Delete(root, true);
            }
        }

        [Fact]
        public void UploadMetadataIsValidJson()
        {
            string folder = Path.Combine(Path.GetTempPath(), "JdEicHelpersTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                RcdHelpers.CreateMetadataForJdocUpload(Path.Combine(folder, "Fields.shp"), "Client A", "Farm B");

                // The metadata file is named from the shapefile's base name, and Parse throws on
                // invalid JSON, which fails the test.
                using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "Fields-Deere-Metadata.json")));
                Assert.Equal("Boundary", json.RootElement.GetProperty("ShapeDataType").GetString());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AbLineIsOfCurveTypeAb()
        {
            var paths = new List<IGuidancePath> { new ABLine() };

            // The second argument lists the allowed curve types.
            Assert.Equal(CurveTypes.AB, RcdHelpers.CalcCurrentCurveType(paths, new[] { CurveTypes.AB }));
        }
    }
}
