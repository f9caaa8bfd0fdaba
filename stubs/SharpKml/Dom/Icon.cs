// Stand-in for SharpKml.Dom.Icon (SharpKml package, not served): the image link of an overlay.
namespace SharpKml.Dom
{
    public class Icon : BasicLink
    {
        protected override string TagName => "Icon";
    }
}
