namespace BrirorenImageLib.HelperCode
{
    /// <summary>
    /// One layer of a PCTI image file: the field it covers and the layer's name, as listed before
    /// the layer's raster is read.
    /// </summary>
    public class PctiLayerPreviewInfo
    {
        public string FieldName { get; set; }

        public string LayerDisplayName { get; set; }
    }
}
