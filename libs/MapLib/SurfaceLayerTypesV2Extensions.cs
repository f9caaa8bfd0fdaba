namespace MapLib
{
    /// <summary>
    /// Helpers over the kinds of surface.
    /// </summary>
    public static class SurfaceLayerTypesV2Extensions
    {
        /// <summary>
        /// True for the kinds holding elevations (existing, design and raw surfaces), false for
        /// cut/fill, difference and unknown kinds.
        /// </summary>
        public static bool SurfaceLayerTypeIsElevationModel(this SurfaceLayerTypesV2 type)
        {
            switch (type)
            {
                case SurfaceLayerTypesV2.OriginalSurface:
                case SurfaceLayerTypesV2.OriginalOverlaySurface:
                case SurfaceLayerTypesV2.DesignSurface:
                case SurfaceLayerTypesV2.EG:
                case SurfaceLayerTypesV2.FG:
                case SurfaceLayerTypesV2.Design:
                case SurfaceLayerTypesV2.SurfaceRaw:
                case SurfaceLayerTypesV2.TINtoCR:
                    return true;
                default:
                    return false;
            }
        }
    }
}
