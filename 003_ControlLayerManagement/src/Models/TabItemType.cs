namespace ControlLayerManagement.Models
{
    /// <summary>
    /// The kind of layers a layers tab lists.
    /// </summary>
    public enum TabItemType
    {
        Elevations,
        Boundaries,
        Regions,
        Overlays
    }
}
