namespace CommonLib.HelperCode
{
    /// <summary>
    /// How the slope of a directional fit is chosen along one axis.
    /// </summary>
    public enum DirectionalBestFitMethods
    {
        /// <summary>The least-squares slope.</summary>
        AutoOptimized,
        /// <summary>The slope the user entered.</summary>
        UseValue,
        /// <summary>The least-squares slope held within the user's slope range.</summary>
        UserBound,
        /// <summary>Sections of best fit held within the slope range, each starting where the last ended.</summary>
        Stepped,
    }
}
