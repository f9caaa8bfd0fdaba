namespace CommonLib.HelperCode
{
    /// <summary>
    /// The coordinates (or grid form) an export writes. Names that mean the same coordinates share a
    /// value, so one choice reaches every kind of layer alike.
    /// </summary>
    public enum CsvExportMode
    {
        /// <summary>UTM easting/northing of the layer's own zone.</summary>
        UTM = 0,
        Utm = UTM,
        LocalUTM = UTM,
        PointValues = UTM,

        /// <summary>WGS84 latitude/longitude.</summary>
        LatLon = 1,
        WGS84 = LatLon,
        GeographicWGS1984 = LatLon,
        GeoreferencedCsv = LatLon,

        /// <summary>The coordinates of a projection given with the export.</summary>
        NamedCoordinateSystem = 2,
        Projection = NamedCoordinateSystem,

        /// <summary>The raster's cells as a grid of values.</summary>
        Grid = 3,

        /// <summary>The raster's cells as a grid of values relative to the lowest one.</summary>
        NormalizedGrid = 4,
    }
}
