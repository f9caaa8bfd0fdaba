// Stand-in for SharpKml.Dom.Geometry (SharpKml package, not served): the base of KML geometries.
namespace SharpKml.Dom
{
    public abstract class Geometry : KmlObject
    {
    }
}
