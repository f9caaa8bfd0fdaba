namespace ControlOverlays.HaulsTool
{
  /// <summary>
  /// Defines the possible ways the HaulMapTool can aggregate multiple data points into a single
  /// haul.
  /// </summary>
  public enum HaulAggregation : byte
  {
    /// <summary>
    /// The HaulAggregation is the sum of the VolumeProcessed of each item.
    /// Equivalent to the 'Sum' in the SurfaceSweepMapTool.
    /// </summary>
    VolumeSum = 0,

    /// <summary>
    /// The HaulAggregation is the maximum value of the VolumeProcessed of any item.
    /// </summary>
    VolumeMax = 1,

    /// <summary>
    /// The HaulAggregation is number of items.
    /// </summary>
    PassCount = 2,
  }
}
