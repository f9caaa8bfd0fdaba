/*
 * Design settings for a drain: cut volume, equipment width and design type, plus linear-fit offset
 * and slope and best-fit depth and slope limits. Each of these fit values may be null.
 */
namespace JdEicHelpers
{
    public class DrainDesignParams
    {
        public double CutVolume { get; set; }
        public double EquipmentWidth { get; set; }
        public DrainDesignType DrainType { get; set; }
        public double? LinearFitDrainOffset { get; set; }
        public double? LinearFitDrainSlope { get; set; }
        public double? MaxBestFitDrainCutDepth { get; set; }
        public double? MaxBestFitDrainSlope { get; set; }
        public double? MinBestFitDrainCutDepth { get; set; }
        public double? MinBestFitDrainSlope { get; set; }
    }
}
