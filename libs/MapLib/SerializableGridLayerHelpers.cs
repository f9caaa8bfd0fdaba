using System.Windows;

namespace MapLib
{
    /// <summary>
    /// Conversions between the saved grid and rasters.
    /// </summary>
    public static class SerializableGridLayerHelpers
    {
        /// <summary>
        /// A raster with a copy of the layer's grid, so changing it leaves the layer as it is.
        /// </summary>
        public static RasterStoreFast ToRasterStore(this SerializableGridLayer layer, string rasterName = "Serialized Grid", SurfaceLayerTypesV2 type = SurfaceLayerTypesV2.Unknown)
        {
            var raster = new RasterStoreFast
            {
                Envelope = layer.Envelope,
                NullValue = layer.NullValue,
                UTMZone = layer.UtmZone,
                UTMNS = layer.UtmNS,
                RasterName = rasterName,
                LayerType = type,
            };
            raster.SetGrid(GridHelpers.CloneGrid(layer.Grid));
            return raster;
        }

        /// <summary>
        /// The saved form of a raster: it takes the raster's grid itself and its cell width as the
        /// cell size.
        /// </summary>
        public static SerializableGridLayer ToSerializableGridLayer(this RasterStore raster)
        {
            return new SerializableGridLayer
            {
                Grid = raster.GetGrid(),
                Origin = new Point(raster.Envelope.X, raster.Envelope.Y),
                PixelSize = raster.CellWidth,
                NullValue = raster.NullValue,
                UtmZone = raster.UTMZone,
                UtmNS = raster.UTMNS,
            };
        }
    }
}
