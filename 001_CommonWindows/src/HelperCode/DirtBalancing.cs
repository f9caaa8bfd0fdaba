namespace CommonWindows.HelperCode
{
    /// <summary>
    /// How the compaction ratio option of a DirtBalancingOptions behaves. With either, hiding the
    /// option (CompactionShown = false) unticks it.
    /// </summary>
    public enum DirtBalancing
    {
        /// <summary>The user may tick and untick the compaction ratio.</summary>
        EnableCompactionRatioUncheckCompactionShown,

        /// <summary>The compaction ratio is ticked while shown and can't be unticked.</summary>
        ForceCompactionRatioUncheckCompactionShown
    }
}
