/*
 * Wraps an imported raster as a layer named after it, covering the raster's envelope, with a
 * surface type the user can change through the notifying RasterType property.
 */
using System.Windows;
using MapLib;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    /// <summary>
    /// An imported surface, with the kind of surface the user imports it as.
    /// </summary>
    public class ImportRasterLayer : ImportLayer
    {
        private SurfaceLayerTypesV2 _rasterType;

        public ImportRasterLayer(RasterStoreFast raster, SurfaceLayerTypesV2 rasterType)
        {
            Raster = raster;
            _rasterType = rasterType;
            // Name is copied from the raster once; a null raster fails here.
            Name = raster.RasterName;
        }

        public RasterStoreFast Raster { get; }

        public SurfaceLayerTypesV2 RasterType
        {
            get => _rasterType;
            set => setValue(ref _rasterType, value);
        }

        public override Rect Extent => Raster.Envelope;

        public override string LayerTypeDescription => _("Surfaces");
    }
}
