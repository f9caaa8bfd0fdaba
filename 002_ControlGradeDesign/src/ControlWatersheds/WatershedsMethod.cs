namespace ControlWatersheds
{
    /// <summary>
    /// The segmentation of SurfaceLib.Watersheds the tool runs.
    /// </summary>
    public enum WatershedsMethod
    {
        /// <summary>Follows the steepest downhill path from each cell (WatershedsRainfall).</summary>
        Rainfall,

        /// <summary>Floods the surface from its lowest cells up (WatershedsImmersion).</summary>
        Immersion,

        /// <summary>Grows zones up the drainage links from each outlet (WatershedsSolneto).</summary>
        Solneto,
    }
}
