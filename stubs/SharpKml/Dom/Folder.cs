// Stand-in for SharpKml.Dom.Folder (SharpKml package, not served): a KML Folder container.
namespace SharpKml.Dom
{
    public class Folder : Container
    {
        protected override string TagName => "Folder";
    }
}
