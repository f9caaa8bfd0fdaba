namespace GeoImageLib.Vec2Image
{
    /// <summary>
    /// TIFF comes first, so it is the default value.
    /// </summary>
    public enum ImageFormat
    {
        TIFF, PNG, GIF, JPEG, BMP
    }

    /// <summary>
    /// Point comes first, so an unset ShapeType is Point.
    /// </summary>
    public enum ShapeType
    {
        /// <summary>
        /// Point or multiple point markers.
        /// </summary>
        Point,
        /// <summary>
        /// Line or multiple line markers.
        /// </summary>
        Line,
        /// <summary>
        /// Polygon or multiple polygon markers.
        /// </summary>
        Polygon,
        /// <summary>
        /// Multiple feature types.
        /// </summary>
        Multiple,
        /// <summary>
        /// Polygon or multiple polygon markers whose points may carry heights.
        /// </summary>
        PolygonZ
    }
}
