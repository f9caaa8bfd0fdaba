namespace JdEicHelpers
{
    using System.ComponentModel;

    /// <summary>
    /// Explicit numbers start at one, so zero matches no member.
    /// </summary>
    [TypeConverter(typeof(CommonLib.HelperCode.EnumDescriptionTypeConverter))]
    public enum SystemType
    {
        [Description("GS2_1800")]
        GS2_1800 = 1,

        [Description("GS2_2600")]
        GS2_2600 = 2,

        /// <summary>
        /// This member covers both GS3_2630 and Gen4 displays.
        /// </summary>
        [Description("GS3_2630 or Gen4")]
        GS3_2630 = 3,

        GuideXD = 4,
    }
}
