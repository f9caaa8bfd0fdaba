/*
 * Lists the curve kinds, numbered 0 to 11 without gaps. Each kind except None carries display text
 * in a Description attribute, and the type converter on the enum is tied to those descriptions.
 */
namespace JdEicHelpers
{
    using System.ComponentModel;

    [TypeConverter(typeof(CommonLib.HelperCode.EnumDescriptionTypeConverter))]
    public enum CurveTypes
    {
        /// <summary>
        /// None is 0, the default of an unset CurveTypes value, and it has no Description
        /// attribute.
        /// </summary>
        None = 0,
        [Description("AB Curve")]
        AbCurve = 1,
        [Description("Adaptive Curve")]
        AdaptiveCurve = 2,
        [Description("Adaptive Curve (all in one)")]
        AdaptiveCurveAll = 3,
        [Description("Ditch Tracks")]
        DitchTracks = 4,
        [Description("Levee Tracks")]
        LeveeTracks = 5,
        [Description("Shapefile for Trimble")]
        Shapefile = 6,
        /// <summary>
        /// ABLine's type label, so CalcCurrentCurveType finds AB for it.
        /// </summary>
        [Description("AB Line")]
        AB = 7,
        [Description("Wide Curve")]
        WideCurve = 8,
        [Description("Contour")]
        Contour = 9,
        [Description("Tram Center")]
        TramCenter = 10,
        [Description("Tram Right")]
        TramRight = 11
    }
}
