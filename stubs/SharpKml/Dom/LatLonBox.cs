// Stand-in for SharpKml.Dom.LatLonBox (SharpKml package, not served): the bounds of a ground overlay.
namespace SharpKml.Dom
{
    public class LatLonBox : AbstractLatLonBox
    {
        protected override string TagName => "LatLonBox";
    }
}
