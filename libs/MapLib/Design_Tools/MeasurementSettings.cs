using CommonLib.HelperCode;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// The units the user chose, as the design tools read them.
    /// </summary>
    public class MeasurementSettings
    {
        public static MeasurementSettings Instance { get; } = new MeasurementSettings();

        public LengthTypes LengthType => Units.LengthType;

        public SolidVolumeTypes SolidVolumeType => Units.VolumeType;
    }
}
