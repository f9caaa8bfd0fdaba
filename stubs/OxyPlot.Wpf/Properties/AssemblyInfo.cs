// Stands in for OxyPlot.Wpf (not served): the XAML namespace http://oxyplot.org/wpf maps to OxyPlot.Wpf.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]
