namespace ControlPolylineToMarkers
{
    /// <summary>
    /// How markers are spaced along a polyline.
    /// </summary>
    public enum OrientationTypes
    {
        /// <summary>
        /// A marker at each step of elevation along the line.
        /// </summary>
        Vertical = 0,

        /// <summary>
        /// A marker at each step of distance along the line.
        /// </summary>
        Horizontal = 1,
    }
}
