// Stand-in for the display maker's RallaRia.EIC SDK (not served): the filter settings for processing a log's spatial layers.
namespace RallaRia.EIC.ModelsImpl.RCD
{
    public class EquipmentDynamicsInfo
    {
        public EquipmentDynamicsInfo(bool useStatusTransitionFilter, bool useHarvestFilter)
        {
            UseStatusTransitionFilter = useStatusTransitionFilter;
            UseHarvestFilter = useHarvestFilter;
        }

        public bool UseStatusTransitionFilter { get; set; }
        public bool UseHarvestFilter { get; set; }
        public int OverrideYieldDelay { get; set; }
        public int OverrideMoistureDelay { get; set; }
    }
}
