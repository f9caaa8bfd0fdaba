/*
 * Tests the point importers: delimited text with detection of the delimiter, header and named
 * columns; geographic text reprojected to UTM; PointZ shapefiles written and read through
 * DotSpatial; multiplane files whose bench offset depends on the chosen units; and binary time
 * logs. Scan returns null when it accepts a file, and the detected settings are then read from the
 * importer.
 */
using System.IO;
using System.Linq;
using ImportExportLib;
using ImportExportLib.ReprojectionHelpers;
using Xunit;

namespace ImportExportHelper.Tests
{
    /// <summary>
    /// Delimited text, shapefile, multiplane and ISOXML time log points, read by the importers the
    /// wizard lists. (Their layers hold a WPF Color, so the reading step is tested.)
    /// </summary>
    public class ImportPointsTests
    {
        [Fact]
        public void CsvWithHeaderGivesThePointsFromTheNamedColumns()
        {
            var file = Path.GetTempFileName();
            // Semicolons separate the fields and commas are decimal marks. The blank line is
            // skipped, and the columns are found by header name: Easting is X (2), Northing is Y
            // (1), Elevation is Z (3) and Name is 0.
            File.WriteAllText(file, "Name;Northing;Easting;Elevation\nA;6100000,5;400000;12,25\n\nB;6100010;400020;13\n");
            var import = new CSV_Import();

            Assert.Null(import.Scan(file, default));
            var points = import.ReadPoints(file);

            Assert.Equal(ImportFileDelimiters.Semicolon, import.Delimiter);
            Assert.True(import.HasHeaderRow);
            Assert.Equal(new[] { 2, 1, 3, 0 }, new[] { import.XColumn, import.YColumn, import.ZColumn, import.NameColumn });
            Assert.Equal(2, points.Count);
            // The name column's value is carried in each point's Exports under its header name.
            Assert.Equal((400000, 6100000.5, 12.25, "A"), (points[0].X, points[0].Y, points[0].Z, (string)points[0].Exports["Name"]));
            Assert.Equal("B", points[1].Exports["Name"]);
        }

        [Fact]
        public void SemicolonCsvWithDecimalCommasAndNoHeaderIsReadBySemicolons()
        {
            var file = Path.GetTempFileName();
            // With no header, the columns are taken as X, Y, Z in order. Because semicolons
            // separate the fields, "100,000" reads as 100.0, not as a grouped 100000.
            File.WriteAllText(file, "500000,500;6000000,500;100,000\n500010,5;6000010,5;101,25\n");
            var import = new CSV_Import();

            Assert.Null(import.Scan(file, default));
            var points = import.ReadPoints(file);

            Assert.Equal(ImportFileDelimiters.Semicolon, import.Delimiter);
            Assert.Equal((500000.5, 6000000.5, 100.0), (points[0].X, points[0].Y, points[0].Z));
        }

        [Fact]
        public void LatLonCsvWithNoZoneSetLandsInTheZoneOfItsFirstPoint()
        {
            var file = Path.GetTempFileName();
            // Latitude comes first; the UTM zone of 151.25 degrees east is floor((151.25 + 180) /
            // 6) + 1 = 56, and the negative latitude makes it south.
            File.WriteAllText(file, "Lat,Lon,Z\n-27.5,151.25,402\n-27.49,151.26,403\n");
            var import = new CSV_Import();

            Assert.Null(import.Scan(file, default));
            Assert.True(import.LooksGeographic);
            // As the import does with no projection chosen and the points looking geographic.
            var points = ImportHelpers.ReprojectToUtm(import.ReadPoints(file), DotSpatial.Projections.KnownCoordinateSystems.Geographic.World.WGS1984, import.UtmManager);

            // The zone is stored on the importer's UtmManager, which ReprojectToUtm fills from the
            // first point.
            Assert.Equal((56, "S"), (import.UtmManager.UTMZone, import.UtmManager.UTMNS));
            Assert.Equal((327132, 6956964, 402.0), (System.Math.Round(points[0].X), System.Math.Round(points[0].Y), points[0].Z));
        }

        [Fact]
        public void ShapefilePointsComeWithTheirElevationsAndNames()
        {
            var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".shp");
            // The Z coordinate type makes the saved file PointZ, which is shape type 11 in the
            // shapefile format.
            var featureSet = new DotSpatial.Data.FeatureSet(DotSpatial.Topology.FeatureType.Point) { CoordinateType = CommonLib.HelperCode.CoordinateType.Z };
            featureSet.DataTable.Columns.Add("Name", typeof(string));
            featureSet.AddFeature(new DotSpatial.Topology.Point(400000, 6100000, 12.5)).DataRow["Name"] = "Pump";
            featureSet.AddFeature(new DotSpatial.Topology.Point(400010, 6100005, 13)).DataRow["Name"] = "Gate";
            featureSet.SaveAs(file, true);

            var shapes = new Shapefile_Import_DotSpatial().ReadShapes(file, out int shapeType);

            Assert.Equal(11, shapeType); // PointZ
            // ReadShapes returns one point list per shape, so the lists are flattened before
            // comparing.
            var points = shapes.SelectMany(s => s).ToList();
            Assert.Equal(new[] { (400000.0, 6100000.0, 12.5, true), (400010, 6100005, 13, true) }, points.Select(p => (p.X, p.Y, p.Z, p.HasZ)));
            Assert.Equal(new object[] { "Pump", "Gate" }, points.Select(p => p.Exports["Name"]));
        }

        [Fact]
        public void MultiplaneScanTakesTheBenchOffsetInTheFilesUnits()
        {
            var file = Path.GetTempFileName();
            // The points appear both comma separated and as a labelled "P3 x y z" line; the bench
            // of 10 is in the file's units, so 10 feet becomes 10 * 0.3048 = 3.048 m.
            File.WriteAllText(file, "Units: Feet\nMaster bench: 10\n0,0,1\n100,0,0.5\nP3 0 100 0.25\n");
            var import = new Multiplane_Import();

            Assert.Null(import.Scan(file, default));
            // ReadFile is static and does not use the scan's instance.
            var (_, points) = Multiplane_Import.ReadFile(file);

            Assert.True(import.UnitsAreFeet);
            Assert.Equal(3.048, import.MasterBenchOffset, 9);
            Assert.Equal((0.0, 100.0, 0.25), (points[2].X, points[2].Y, points[2].Z));
            // Metres chosen after the scan: the bench is 10 m.
            import.UnitsAreFeet = false;
            // Changing the units after the scan recomputes the offset from the stored 10 rather
            // than keeping 3.048.
            Assert.Equal(10, import.MasterBenchOffset, 9);
        }

        [Fact]
        public void TimeLogGivesFixedPositionsWithTheirHeights()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            // Time, latitude, longitude and height logged in each record, status fixed at RTK float.
            File.WriteAllText(Path.Combine(folder, "TLG00001.XML"), "<TIM A=\"\" D=\"4\"><PTN A=\"\" B=\"\" C=\"\" D=\"5\"/></TIM>");
            using (var writer = new BinaryWriter(File.Create(Path.Combine(folder, "TLG00001.BIN"))))
            {
                foreach (var (lat, lon, up) in new[] { (-27.5, 151.25, 402_125), (-27.5000001, 151.2500002, 402_250) })
                {
                    // Each record holds a uint32 time value, a ushort day value, latitude and
                    // longitude as int32 in 1e-7 degrees, height as int32 millimetres, then one
                    // index-and-value pair.
                    writer.Write(1000u);
                    writer.Write((ushort)16000);
                    writer.Write((int)System.Math.Round(lat * 1e7));
                    writer.Write((int)System.Math.Round(lon * 1e7));
                    writer.Write(up);
                    writer.Write((byte)1); // one process data value follows
                    writer.Write((byte)0);
                    writer.Write(42);
                }
            }

            var (points, maxVerticalError) = ADAPT_Import.ReadTimeLog(folder, "TLG00001");

            Assert.Equal(2, points.Count);
            // X is longitude and Y is latitude, and the millimetres are scaled to metres: 402125
            // becomes 402.125.
            Assert.Equal((151.25, -27.5, 402.125), (points[0].X, points[0].Y, points[0].Z));
            Assert.Equal(402.25, points[1].Z);
            Assert.Equal(0.5, maxVerticalError);
        }
    }
}
