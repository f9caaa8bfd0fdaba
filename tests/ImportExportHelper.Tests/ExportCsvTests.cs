using ImportExportLib;
using Xunit;

namespace ImportExportHelper.Tests
{
    /// <summary>
    /// The other exporters take rasters, markers or lines, which hold WPF types (Rect, Color), so
    /// only the CSV export's date column check runs here.
    /// </summary>
    public class ExportCsvTests
    {
        [Theory]
        [InlineData("14/12/2026", true)]
        [InlineData("", true)]
        [InlineData("14,12,2026", false)]
        [InlineData("the \"date\"", false)]
        [InlineData("14/12\n2026", false)]
        public void DateColumnTextMustNotBreakTheCsvRow(string dateColumnText, bool accepted)
        {
            Assert.Equal(accepted, CSV_Export.columnContentSanityCheck(dateColumnText));
        }
    }
}
