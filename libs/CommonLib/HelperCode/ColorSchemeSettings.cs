using System.Windows.Media;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// The colour schemes the user chose for surfaces, cut/fill maps and region lines.
    /// </summary>
    public class ColorSchemeSettings
    {
        public static ColorSchemeSettings Instance { get; } = new ColorSchemeSettings();

        public LorvaLioSurfaceColorSchemesV2 SurfaceColorSchemeV2 { get; set; }

        public LorvaLioCutFillColorSchemesV2 CutFillColorScheme { get; set; }

        /// <summary>
        /// Half-width of the band around zero that cut/fill maps draw as neither cut nor fill.
        /// </summary>
        public double ZeroCutFillRange { get; set; } = 0.02;

        public Color RegionLineColor { get; set; } = Colors.Red;
    }
}
