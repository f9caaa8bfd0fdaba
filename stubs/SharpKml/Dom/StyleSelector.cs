// Stand-in for SharpKml.Dom.StyleSelector (SharpKml package, not served): the base of shared and inline styles.
namespace SharpKml.Dom
{
    public abstract class StyleSelector : KmlObject
    {
    }
}
