using System.Collections.Generic;
using CommonLib.HelperCode;
using DotSpatial.Data;

namespace ControlLayerManagement.Models
{
    /// <summary>
    /// A layer that can add itself to a shapefile's feature set.
    /// </summary>
    public interface IExportToShapefile
    {
        /// <summary>
        /// Adds the layer's features to featureSet, creating it (with its columns and projection) when
        /// it is null, and returns the features added.
        /// </summary>
        List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode);
    }
}
