using System;
using System.Collections.Generic;
using System.Linq;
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
        /// The saved form of a raster: a copy of the raster's grid, and its cell width as the cell
        /// size (so ElevationLayerVariables.GetGridState is a snapshot).
        /// </summary>
        public static SerializableGridLayer ToSerializableGridLayer(this RasterStore raster)
        {
            return new SerializableGridLayer
            {
                Grid = (double[,])raster.GetGrid()?.Clone(),
                Origin = new Point(raster.Envelope.X, raster.Envelope.Y),
                PixelSize = raster.CellWidth,
                NullValue = raster.NullValue,
                UtmZone = raster.UTMZone,
                UtmNS = raster.UTMNS,
            };
        }

        /// <summary>
        /// The layer on cells of pixelSize over its envelope widened to whole cells of that size
        /// (GridHelpers.GetAcceptableEnvelopeBasedOnEnvelope), so layers normalised to one size line
        /// up cell for cell. Each new cell takes the bilinear value of the old cells at its centre
        /// (RasterMorphs.GetRasterValueClosestQuad), null outside the old grid or on null cells.
        /// </summary>
        public static SerializableGridLayer NormalizeFootprint(SerializableGridLayer layer, double pixelSize)
        {
            var envelope = GridHelpers.GetAcceptableEnvelopeBasedOnEnvelope(layer.Envelope, pixelSize);
            var normalized = new SerializableGridLayer
            {
                Origin = new Point(envelope.X, envelope.Y),
                PixelSize = pixelSize,
                NullValue = layer.NullValue,
                UtmZone = layer.UtmZone,
                UtmNS = layer.UtmNS,
                GridStringFormat = layer.GridStringFormat,
            };
            if (layer.Grid == null)
                return normalized;

            var source = layer.ToRasterStore();
            int columns = Math.Max(1, (int)Math.Round(envelope.Width / pixelSize));
            int rows = Math.Max(1, (int)Math.Round(envelope.Height / pixelSize));
            double north = envelope.Y + rows * pixelSize;
            var grid = new double[columns, rows];
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    grid[x, y] = source.GetRasterValueClosestQuad(new Point(envelope.X + (x + 0.5) * pixelSize, north - (y + 0.5) * pixelSize));
                }
            }
            normalized.Grid = grid;
            return normalized;
        }
    

        /// <summary>
        /// A copy of the layer with its own copy of the grid.
        /// </summary>
        public static SerializableGridLayer Clone(SerializableGridLayer layer)
        {
            return layer.Clone();
        }

        /// <summary>
        /// A copy of the layer's georeference and null value holding the given grid.
        /// </summary>
        public static SerializableGridLayer Clone(SerializableGridLayer layer, double[,] grid)
        {
            return new SerializableGridLayer
            {
                Grid = grid,
                Origin = layer.Origin,
                PixelSize = layer.PixelSize,
                NullValue = layer.NullValue,
                UtmZone = layer.UtmZone,
                UtmNS = layer.UtmNS,
                GridStringFormat = layer.GridStringFormat,
            };
        }

        /// <summary>
        /// A layer over the boundary's extent, snapped outwards to whole cells, with every cell null.
        /// </summary>
        public static SerializableGridLayer CreateEmptySerializableGridLayerFromBoundary(List<Point> boundary, double nullValue, double cellSize, int utmZone, string utmNS)
        {
            return CreateDefaultSerializableGridLayerFromBoundary(boundary, nullValue, nullValue, cellSize, utmZone, utmNS);
        }

        /// <summary>
        /// A layer over the boundary's extent, snapped outwards to whole cells: cells whose centre
        /// lies inside the boundary hold defaultValue, the others are null.
        /// </summary>
        public static SerializableGridLayer CreateDefaultSerializableGridLayerFromBoundary(List<Point> boundary, double nullValue, double defaultValue, double cellSize, int utmZone, string utmNS)
        {
            double minX = boundary.Min(p => p.X), maxX = boundary.Max(p => p.X);
            double minY = boundary.Min(p => p.Y), maxY = boundary.Max(p => p.Y);
            minX = Math.Floor(minX / cellSize) * cellSize;
            minY = Math.Floor(minY / cellSize) * cellSize;
            int columns = Math.Max(1, (int)Math.Ceiling((maxX - minX) / cellSize - 1e-9));
            int rows = Math.Max(1, (int)Math.Ceiling((maxY - minY) / cellSize - 1e-9));
            var grid = GridHelpers.InitializeGridWithValue(columns, rows, nullValue);
            var layer = new SerializableGridLayer
            {
                Grid = grid,
                Origin = new Point(minX, minY),
                PixelSize = cellSize,
                NullValue = nullValue,
                UtmZone = utmZone,
                UtmNS = utmNS,
            };
            if (defaultValue.Equals(nullValue))
                return layer;
            var raster = new RasterStoreFast { Envelope = layer.Envelope, NullValue = nullValue, Grid = grid };
            foreach (var cell in raster.GridPointsInPolygonByScanLineOblique(boundary))
                grid[cell.X, cell.Y] = defaultValue;
            return layer;
        }
    }
}
