namespace ImportExportLib
{
    /// <summary>
    /// How imported guidance lines are joined when they are added to the project.
    /// </summary>
    public enum GuideMergeOption
    {
        /// <summary>
        /// Lines whose ends nearly meet are joined into one.
        /// </summary>
        JoinShortEnds,
    }
}
