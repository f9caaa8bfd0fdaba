namespace TrackMap3D.HelperCode
{
    /// <summary>
    /// Kinds of editable lines: they differ in node colours, arrows and whether the first node is
    /// locked.
    /// </summary>
    public enum RedrawableLineTypes
    {
        SurveyNode,
        DraftNode,
        PointNode,
        PrimaryUnlockedNode
    }
}
