// Stand-in for SharpKml.Dom.SubStyle (SharpKml package, not served): the base of the parts of a style.
namespace SharpKml.Dom
{
    public abstract class SubStyle : KmlObject
    {
    }
}
