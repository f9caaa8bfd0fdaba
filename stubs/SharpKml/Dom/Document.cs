// Stand-in for SharpKml.Dom.Document (SharpKml package, not served): a KML Document container.
namespace SharpKml.Dom
{
    public class Document : Container
    {
        protected override string TagName => "Document";
    }
}
