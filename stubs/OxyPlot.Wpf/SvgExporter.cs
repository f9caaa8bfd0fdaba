// Stands in for OxyPlot.Wpf's SvgExporter (the package is not served): OxyPlot.Core's SVG exporter,
// measuring text with WPF's fonts so labels are laid out as on screen.
namespace OxyPlot.Wpf
{
    public class SvgExporter : OxyPlot.SvgExporter
    {
        public SvgExporter()
        {
            TextMeasurer = new WpfRenderContext(null);
        }
    }
}
