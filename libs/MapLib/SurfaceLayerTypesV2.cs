namespace MapLib
{
    /// <summary>
    /// The kind of surface a raster holds.
    /// </summary>
    public enum SurfaceLayerTypesV2
    {
        Unknown,
        UndefinedOrUnknown,
        OriginalSurface,
        OriginalOverlaySurface,
        DesignSurface,
        DesignOverlaySurface,
        DifferenceSurface,
        EG,
        FG,
        Design,
        SurfaceRaw,
        TINtoCR,
        Cut,
        CutFill,
        TopsoilStrip,
        Other,
    }
}
