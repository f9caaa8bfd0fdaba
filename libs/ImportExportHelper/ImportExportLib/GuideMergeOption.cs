namespace ImportExportLib
{
    /// <summary>
    /// How imported guidance lines are joined when they are added to the project.
    /// </summary>
    public enum GuideMergeOption
    {
        /// <summary>
        /// Each line stays as it was imported.
        /// </summary>
        KeepSeparate,

        /// <summary>
        /// Lines whose ends nearly meet are joined into one.
        /// </summary>
        JoinShortEnds,
    }
}
