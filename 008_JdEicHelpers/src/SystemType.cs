/*
 * Lists guidance system kinds numbered from 1, so no member has the default value 0. Only some
 * members carry Description attributes.
 */
namespace JdEicHelpers
{
    using System.ComponentModel;

    [TypeConverter(typeof(CommonLib.HelperCode.EnumDescriptionTypeConverter))]
    public enum SystemType
    {
        [Description("GS2_1800")]
        GS2_1800 = 1,

        [Description("GS2_2600")]
        GS2_2600 = 2,

        /// <summary>
        /// The description gives two names here, so both are shown as this single value.
        /// </summary>
        [Description("GS3_2630 or Gen4")]
        GS3_2630 = 3,

        GuideXD = 4,

        [Description("GS2_2630")]
        GS2_2630 = 5,

        ExactEmerge = 6,

        xRate = 7,

        iSense = 8,

        JohnDoe20 = 9,

        JohnDoe21 = 10,

        RallaRia = 11,
    }
}
