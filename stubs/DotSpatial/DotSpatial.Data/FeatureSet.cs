// Stand-in for DotSpatial.Data.FeatureSet (DotSpatial package, not served): a list of features of one kind with an attribute table; SaveAs writes an ESRI shapefile (.shp, .shx, .dbf and, with a projection, .prj).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using CommonLib.HelperCode;
using DotSpatial.Projections;
using DotSpatial.Topology;

namespace DotSpatial.Data
{
    public class FeatureSet
    {
        public FeatureSet(FeatureType featureType)
        {
            FeatureType = featureType;
        }

        internal FeatureType FeatureType { get; }

        /// <summary>
        /// The projection the coordinates are in; written to the .prj file.
        /// </summary>
        public ProjectionInfo Projection { get; set; }

        /// <summary>
        /// Regular (or Planar) for X/Y coordinates, Z when they carry elevations. (The package's own
        /// CoordinateType enum is left out: its name clashes with CommonLib's, which takes its values.)
        /// </summary>
        public CoordinateType CoordinateType { get; set; } = CoordinateType.Regular;

        /// <summary>
        /// The attributes: one row per feature, in the order the features were added.
        /// </summary>
        public DataTable DataTable { get; } = new DataTable();

        internal List<Feature> Features { get; } = new List<Feature>();

        /// <summary>
        /// Adds the geometry as a new feature with a new, empty row in the DataTable.
        /// </summary>
        public IFeature AddFeature(IBasicGeometry geometry)
        {
            if (geometry == null)
                throw new ArgumentNullException(nameof(geometry));
            var row = DataTable.NewRow();
            DataTable.Rows.Add(row);
            var feature = new Feature(geometry, row);
            Features.Add(feature);
            return feature;
        }

        /// <summary>
        /// Saves the features as a shapefile. The extension of fileName is replaced by .shp, .shx,
        /// .dbf and .prj for the four files.
        /// </summary>
        public void SaveAs(string fileName, bool overwrite)
        {
            string shpFile = Path.ChangeExtension(fileName, ".shp");
            if (!overwrite && File.Exists(shpFile))
                throw new IOException("The file " + shpFile + " already exists.");

            ShapefileWriter.Write(this, shpFile);
        }
    }
}
