// Stand-in for SharpKml.Dom.AltitudeMode (SharpKml package, not served): how altitudes are read.
namespace SharpKml.Dom
{
    public enum AltitudeMode
    {
        ClampToGround
    }
}
