namespace ImportExportLib
{
    /// <summary>
    /// How a surface's values are split into classes for a prescription map.
    /// </summary>
    public enum ClassificationMethods
    {
        /// <summary>
        /// Breaks placed by the user.
        /// </summary>
        ManualBreaks,

        /// <summary>
        /// Classes of equal value range.
        /// </summary>
        EqualInterval,

        /// <summary>
        /// Breaks at the mean and every chosen multiple of the standard deviation from it.
        /// </summary>
        StandardDeviation,

        /// <summary>
        /// Classes of (about) equal cell count.
        /// </summary>
        EqualArea,
    }
}
