using System;
using ImportExportLib.ReprojectionHelpers;
using Xunit;

namespace CommonWindows.Tests
{
    public class SelectProjectionDataTests
    {
        [Theory]
        [InlineData(55, "S", 55, true)]
        [InlineData(33, "N", 33, false)]
        [InlineData(0, "S", 15, false)]
        public void SetProjectionToUtm_selects_the_wgs84_utm_zone(int zone, string ns, int expectedZone, bool expectedSouth)
        {
            var data = new SelectProjectionData_WithInbuiltLalLonConversion();
            data.SetProjectionToUtm(zone, ns);
            data.Validate();

            var projection = data.GetSelectedProjectionInfo();
            Assert.Equal(expectedZone, projection.Zone);
            Assert.Equal(expectedSouth, projection.IsSouth);
        }

        [Fact]
        public void Validate_names_the_missing_choice()
        {
            var data = new SelectProjectionData_WithInbuiltLalLonConversion { SelectedCoordinateSystemType = SelectProjectionData_WithInbuiltLalLonConversion.GEOGRAPHIC };
            data.Validate();
            Assert.Equal("GCS_WGS_1984", data.GetSelectedProjectionInfo().Name);

            data.SelectedElevationUnit = "Cubits";
            Assert.Equal("Elevation units", Assert.Throws<ArgumentOutOfRangeException>(() => data.Validate()).ParamName);

            data.SelectedCoordinateSystemCategory = "Nowhere";
            Assert.Equal("Projection", Assert.Throws<ArgumentOutOfRangeException>(() => data.Validate()).ParamName);
        }
    }
}
