// Stand-in for the gong-wpf-dragdrop package (not served): the XAML namespace its attached properties live in.
using System.Windows.Markup;

[assembly: XmlnsPrefix("urn:gong-wpf-dragdrop", "dd")]
[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]
