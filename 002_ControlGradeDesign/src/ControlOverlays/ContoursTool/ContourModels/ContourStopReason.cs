namespace ControlOverlays.ContoursTool.ContourModels
{
    /// <summary>
    /// Why a contour's path ends. The lower-case names are the ones the tracer gives (none while
    /// it goes on); the others are the outcomes the map and the stats name.
    /// </summary>
    public enum ContourStopReason
    {
        none,
        startPointNullValue,
        hittingTheEdge,
        reachedTheStopLine,
        reachedAnotherContour,
        contourLineOutOfRange,
        selfIntersectionError,
        NotStopped,
        Edge,
        Flat,
        Repeated,
        CrossedLines,
        HitBoundary,
        NormalFinish,
        NoGridData,
        Circular,
        NoContourFound,
        StopLineSwitch,
        CommittedPileup,
        HorizontalBoundary,
        Minimized,
    }
}
