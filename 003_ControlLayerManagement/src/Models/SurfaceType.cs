namespace ControlLayerManagement.Models
{
    /// <summary>
    /// What an elevation layer holds. Original and design surfaces are the real surfaces designs
    /// work on; every other kind is an overlay. Names that mean the same kind share its value (the
    /// first name is the one saved).
    /// </summary>
    public enum SurfaceType
    {
        Unknown,

        OriginalSurface,
        Original = OriginalSurface,

        DesignSurface,
        Design = DesignSurface,
        DesignLayer = DesignSurface,
        Elevation = DesignSurface,

        DifferenceSurface,
        Difference = DifferenceSurface,

        OverlaySurface,

        DepressionSurface,
        DepressionFill = DepressionSurface,

        WettingFrontSurface,
        WettingFront = WettingFrontSurface,

        WatershedSurface,
        WetnessIndexSurface,

        AspectSurface,
        Aspect = AspectSurface,

        SlopeSurface,
        Slope = SlopeSurface,

        HaulMap,
        Plane,
        HeightMapSurface,
        BackgroundImage,
        HighlightingLayer,
        FlowDirections,
        Grid,
        TLSElevations,
        SustainableDenudation,
        ContinuousColor,
        Error,
        Fill,
        FinalDesign,
    }
}
