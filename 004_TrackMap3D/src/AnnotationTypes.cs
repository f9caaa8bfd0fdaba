namespace TrackMap3D
{
    /// <summary>
    /// What an overlay image annotates; None for a plain image.
    /// </summary>
    public enum AnnotationTypes
    {
        None
    }
}
