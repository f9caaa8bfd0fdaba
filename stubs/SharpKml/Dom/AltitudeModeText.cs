// Stand-in for SharpKml.Dom.AltitudeModeText (SharpKml package, not served): (helper of the stand-in) the KML text of an altitude mode.
namespace SharpKml.Dom
{
    internal static class AltitudeModeText
    {
        public static string Of(AltitudeMode mode)
        {
            switch (mode)
            {
                case AltitudeMode.RelativeToGround:
                    return "relativeToGround";
                case AltitudeMode.Absolute:
                    return "absolute";
                default:
                    return "clampToGround";
            }
        }
    }
}
