/*
 * Holds serializable unit choices. Area keeps its enum default; length, volume, water depth and
 * irrigation volume default to feet, cubic yards, inches and acre-inches.
 */
using System;
using CommonLib.HelperCode;

namespace ControlGradeDesign.HelperCode
{
    [Serializable]
    public class UnitsSettings
    {
        public AreaTypes AreaType { get; set; }
        public LengthTypes LengthType { get; set; } = LengthTypes.Feet;
        public SolidVolumeTypes VolumeType { get; set; } = SolidVolumeTypes.CubicYards;
        public LengthTypes WaterDepthType { get; set; } = LengthTypes.Inches;
        public LiquidVolumeTypes IrrigationVolumeType { get; set; } = LiquidVolumeTypes.AcreInches;
    }
}
