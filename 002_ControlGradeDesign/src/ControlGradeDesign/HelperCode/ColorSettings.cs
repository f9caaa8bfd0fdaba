/*
 * Holds serializable display options: cut/fill and surface color scheme choices, a zero cut/fill
 * band defaulting to 0.02, and red region lines.
 */
using CommonLib.HelperCode;
using System;
using System.Windows.Media;

namespace ControlGradeDesign.HelperCode
{
    [Serializable]
    public class ColorSettings
    {
        public LorvaLioCutFillColorSchemesV2 CutFillColor { get; set; }
        public LorvaLioSurfaceColorSchemesV2 SurfaceColorSchemeV2 { get; set; }
        public double ZeroCutFillRange { get; set; } = .02;
        public Color RegionLineColor { get; set; } = Colors.Red;
    }
}
