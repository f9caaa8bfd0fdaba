namespace CommonLib
{
    /// <summary>
    /// The programs built on these libraries; Telemetry.ApplicationName holds the one running.
    /// </summary>
    public enum SolroraSoftwareNames
    {
        TorvoRixPlus,
        GradeDesign_Pro_Dealer,
        TerrainCompareAndMapping_Console,
        RoadDesignForCatTerrain_Console
    }
}
