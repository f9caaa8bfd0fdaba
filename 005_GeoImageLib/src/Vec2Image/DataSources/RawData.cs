using GeoImageLib.Vec2Image.CoordinateTransform;

using System;
using System.Collections.Generic;
using System.Linq;

namespace GeoImageLib.Vec2Image.DataSources
{
    /// <summary>
    /// A data source over shapes given as flat x,y arrays, e.g. { x0, y0, x1, y1 }. A feature is
    /// one or more such arrays (a polygon's outer ring followed by its holes). Features are
    /// returned in the order they were added.
    /// </summary>
    public class RawData : IDataSource
    {
        private class Feature
        {
            public List<double[]> Parts;
            public ShapeType ShapeType;
            public SymbolInfo SymbolInfo;
        }

        private readonly List<Feature> _features = new List<Feature>();
        private readonly ShapeType _shapeType;
        private int _nextShape;

        public RawData(ShapeType shapeType)
        {
            _shapeType = shapeType;
        }

        public ICoordinateTransform CoordinateTransform { get; set; }

        /// <summary>
        /// The type given to the constructor, or Multiple once a feature of another type was added.
        /// </summary>
        public ShapeType ShapeType =>
            _features.Any(f => f.ShapeType != _shapeType) ? ShapeType.Multiple : _shapeType;

        /// <summary>
        /// The bounding box of every feature, after the coordinate transform if one is set.
        /// </summary>
        public Extent Extent
        {
            get
            {
                var extent = new Extent();
                foreach (var feature in _features)
                    foreach (var part in transform(feature.Parts))
                        for (int i = 0; i + 1 < part.Length; i += 2)
                            extent.Include(part[i], part[i + 1]);
                return extent;
            }
        }

        /// <summary>
        /// Adds a shape of one part. Without a symbol the converter's default is used.
        /// </summary>
        public void AddFeature(double[] coordinates, ShapeType shapeType, SymbolInfo symbolInfo = null)
        {
            if (coordinates == null)
                throw new ArgumentNullException(nameof(coordinates));
            AddFeature(new List<double[]> { coordinates }, shapeType, symbolInfo);
        }

        /// <summary>
        /// Adds a shape of several parts; null parts are skipped.
        /// </summary>
        public void AddFeature(List<double[]> parts, ShapeType shapeType, SymbolInfo symbolInfo = null)
        {
            if (parts == null)
                throw new ArgumentNullException(nameof(parts));
            _features.Add(new Feature { Parts = parts.Where(p => p != null).ToList(), ShapeType = shapeType, SymbolInfo = symbolInfo });
        }

        public void ResetShapes()
        {
            _nextShape = 0;
        }

        /// <summary>
        /// Returns null after the last shape. The symbol is replaced only for shapes added with one.
        /// </summary>
        public List<double[]> GetNextShape(out ShapeType shapeType, ref SymbolInfo symbolInfo)
        {
            if (_nextShape >= _features.Count)
            {
                shapeType = _shapeType;
                return null;
            }

            var feature = _features[_nextShape++];
            shapeType = feature.ShapeType;
            if (feature.SymbolInfo != null)
                symbolInfo = feature.SymbolInfo;
            return transform(feature.Parts);
        }

        private List<double[]> transform(List<double[]> parts)
        {
            if (CoordinateTransform == null)
                return parts;

            var result = new List<double[]>(parts.Count);
            foreach (var part in parts)
            {
                var copy = (double[])part.Clone();
                for (int i = 0; i + 1 < copy.Length; i += 2)
                    CoordinateTransform.Transform(ref copy[i], ref copy[i + 1]);
                result.Add(copy);
            }
            return result;
        }

        public void Dispose()
        {
            _features.Clear();
            _nextShape = 0;
        }
    }
}
