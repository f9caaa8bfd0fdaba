using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using ControlGradeDesign.HelperCode;
using ControlLayerManagement.Models;
using g3;
using GradeDesignProjectVariables;
using ImportExportLib;
using MapLib;

namespace ControlGradeDesign
{
    /// <summary>
    /// The view model of WindowExportControlFile: the layers to export, the file type and the
    /// options remembered between sessions, and the writing of the surface formats. A writer that
    /// fails throws ExportControlFileException with its reason.
    /// </summary>
    public class ExportControlFileModel : NotifyPropertyChanged
    {
        private ExportFileType _fileType;
        private bool _interpolateLines;
        private double _interpolationMeters;

        /// <summary>
        /// The layers dropped on the window, each once.
        /// </summary>
        public ObservableCollection<Wrapper> List { get; } = new ObservableCollection<Wrapper>();

        /// <summary>
        /// The project exported from; its file name is the default name of the export.
        /// </summary>
        public ProjectVariables ProjVars { get; set; }

        public BusyStatus BusyStatus { get; } = new BusyStatus();

        [Cache(ExportFileType.TCI)]
        public ExportFileType FileType
        {
            get => _fileType;
            set => setValue(ref _fileType, value);
        }

        /// <summary>
        /// Whether FieldLevel XML lines get extra vertices every InterpolationMeters.
        /// </summary>
        [Cache(false)]
        public bool InterpolateLines
        {
            get => _interpolateLines;
            set => setValue(ref _interpolateLines, value);
        }

        [Cache(1.0)]
        public double InterpolationMeters
        {
            get => _interpolationMeters;
            set => setValue(ref _interpolationMeters, value);
        }

        /// <summary>
        /// Adds the layer unless it is null or already listed; true when it was added.
        /// </summary>
        public bool AddToList(LayerVariables item)
        {
            if (item == null || List.Any(w => ReferenceEquals(w.Item, item)))
            {
                return false;
            }

            List.Add(new Wrapper(item));
            return true;
        }

        public void RemoveFromList(IEnumerable<Wrapper> items)
        {
            foreach (var item in (items ?? Enumerable.Empty<Wrapper>()).ToList())
            {
                List.Remove(item);
            }
        }

        public void ClearList()
        {
            List.Clear();
        }

        /// <summary>
        /// The first original, design and difference (cut/fill) surface among the layers; null
        /// for a kind that is not there.
        /// </summary>
        public static void GetSurfaces(IEnumerable<LayerVariables> layers, out ElevationLayerVariables originalSurface,
            out ElevationLayerVariables designSurface, out ElevationLayerVariables differenceSurface)
        {
            var surfaces = (layers ?? Enumerable.Empty<LayerVariables>()).OfType<ElevationLayerVariables>().Where(s => s.GridLayer != null).ToList();
            originalSurface = surfaces.FirstOrDefault(s => s.SurfaceType == SurfaceType.OriginalSurface);
            designSurface = surfaces.FirstOrDefault(s => s.SurfaceType == SurfaceType.DesignSurface);
            differenceSurface = surfaces.FirstOrDefault(s => s.SurfaceType == SurfaceType.DifferenceSurface);
        }

        /// <summary>
        /// Copies of the three grids on one lattice: the cell size of the design grid (else of the
        /// first one given) over the union of their extents, so they line up cell for cell. A
        /// missing grid is worked out from the other two where both have a value (cut/fill is
        /// design minus elevation); one that cannot be worked out holds no grid. The grids given
        /// are left as they are.
        /// </summary>
        public static (SerializableGridLayer elevationGrid, SerializableGridLayer designGrid, SerializableGridLayer cutFillGrid) NormalizeElevationGrids(
            SerializableGridLayer elevationGrid, SerializableGridLayer designGrid, SerializableGridLayer cutFillGrid)
        {
            var given = new[] { designGrid, elevationGrid, cutFillGrid }.Where(g => g?.Grid != null && g.PixelSize > 0).ToList();
            if (!given.Any())
            {
                var empty = given.FirstOrDefault() ?? designGrid ?? elevationGrid ?? cutFillGrid;
                return (emptyLike(empty), emptyLike(empty), emptyLike(empty));
            }

            var reference = given[0];
            var cellSize = reference.PixelSize;
            var extent = given.Select(g => g.Envelope).Aggregate(Rect.Union);
            // Snapped outwards to whole cells from the reference's corner, so its cells stay put.
            var west = reference.Origin.X + Math.Floor((extent.Left - reference.Origin.X) / cellSize + 1e-6) * cellSize;
            var south = reference.Origin.Y + Math.Floor((extent.Top - reference.Origin.Y) / cellSize + 1e-6) * cellSize;
            var columns = Math.Max(1, (int)Math.Ceiling((extent.Right - west) / cellSize - 1e-6));
            var rows = Math.Max(1, (int)Math.Ceiling((extent.Bottom - south) / cellSize - 1e-6));
            var lattice = new SerializableGridLayer
            {
                Origin = new Point(west, south),
                PixelSize = cellSize,
                NullValue = reference.NullValue,
                UtmZone = reference.UtmZone,
                UtmNS = reference.UtmNS,
                GridStringFormat = reference.GridStringFormat,
            };

            var elevation = resample(elevationGrid, lattice, columns, rows);
            var design = resample(designGrid, lattice, columns, rows);
            var cutFill = resample(cutFillGrid, lattice, columns, rows);
            var nullValue = lattice.NullValue;
            if (cutFill.Grid == null && design.Grid != null && elevation.Grid != null)
            {
                cutFill.Grid = combine(design.Grid, elevation.Grid, nullValue, (d, e) => d - e);
            }
            else if (elevation.Grid == null && design.Grid != null && cutFill.Grid != null)
            {
                elevation.Grid = combine(design.Grid, cutFill.Grid, nullValue, (d, c) => d - c);
            }
            else if (design.Grid == null && elevation.Grid != null && cutFill.Grid != null)
            {
                design.Grid = combine(elevation.Grid, cutFill.Grid, nullValue, (e, c) => e + c);
            }

            return (elevation, design, cutFill);
        }

        /// <summary>
        /// The design and cut/fill grids of a Trimble .gps file, on one lattice. The cut/fill is
        /// worked out from the elevation surface when no cut/fill surface is given.
        /// </summary>
        public static (SerializableGridLayer designGrid, SerializableGridLayer cutFillGrid) GetTrimbleElevationGrids(
            ElevationLayerVariables elevationSurface, ElevationLayerVariables designSurface, ElevationLayerVariables cutFillSurface)
        {
            var (_, design, cutFill) = NormalizeElevationGrids(elevationSurface?.GridLayer, designSurface?.GridLayer, cutFillSurface?.GridLayer);
            return (design, cutFill);
        }

        /// <summary>
        /// Writes the surfaces as a CSV table (CSV_Export), one column each.
        /// </summary>
        public static void SaveCsv(string filename, int utmZone, string utmNs, SerializableGridLayer originalGrid,
            SerializableGridLayer designGrid, SerializableGridLayer differenceGrid)
        {
            var export = new CSV_Export();
            if (!export.Export(filename, toRasters(originalGrid, designGrid, differenceGrid), null, null, utmZone: utmZone, utmNs: utmNs))
            {
                throw new ExportControlFileException(export.Error ?? "An unknown error occurred when exporting", "CSV Export");
            }
        }

        /// <summary>
        /// Writes the surfaces as an SBG SmartProfiler point shapefile (Shapefile_Export), a column
        /// each.
        /// </summary>
        public static void SaveSmartProfiler(string filename, int utmZone, string utmNs, SerializableGridLayer originalGrid,
            SerializableGridLayer designGrid, SerializableGridLayer differenceGrid)
        {
            var export = new Shapefile_Export();
            if (!export.Export(filename, toRasters(originalGrid, designGrid, differenceGrid), null, null, utmZone: utmZone, utmNs: utmNs))
            {
                throw new ExportControlFileException(export.Error ?? "An unknown error occurred when exporting", "SmartProfiler Export");
            }
        }

        /// <summary>
        /// Writes the Ezigrade file from the existing and design meshes (same triangles, vertices
        /// relative to offset) with the markers and lines of the layers given.
        /// </summary>
        public static void SaveEzigrade(string filename, DMesh3 existingMesh, DMesh3 designMesh, Point offset,
            IEnumerable<IExportAsMarkers> markerLayers, IEnumerable<IExportToLineworkWithUtmInfo> lineworkLayers)
        {
            var export = new Ezigrade_Export();
            var markers = (markerLayers ?? Enumerable.Empty<IExportAsMarkers>()).SelectMany(m => m.ExportMarkers());
            var linework = (lineworkLayers ?? Enumerable.Empty<IExportToLineworkWithUtmInfo>()).SelectMany(l => l.ExportAsLinework());
            if (!export.Export(filename, existingMesh, designMesh, offset, markers, linework))
            {
                throw new ExportControlFileException(export.Error ?? "An unknown error occurred when exporting", "Ezigrade Export");
            }
        }

        /// <summary>
        /// The elevation, design and cut/fill rasters, in that order, of the grids on one lattice.
        /// </summary>
        private static RasterStoreFast[] toRasters(SerializableGridLayer originalGrid, SerializableGridLayer designGrid, SerializableGridLayer differenceGrid)
        {
            var (elevation, design, cutFill) = NormalizeElevationGrids(originalGrid, designGrid, differenceGrid);
            return new[]
            {
                elevation.ToRasterStore("Elevation", type: SurfaceLayerTypesV2.SurfaceRaw),
                design.ToRasterStore("Design", type: SurfaceLayerTypesV2.Design),
                cutFill.ToRasterStore("Cut/Fill", type: SurfaceLayerTypesV2.CutFill),
            };
        }

        private static SerializableGridLayer emptyLike(SerializableGridLayer layer)
        {
            return new SerializableGridLayer
            {
                Origin = layer?.Origin ?? new Point(),
                PixelSize = layer?.PixelSize ?? 0,
                NullValue = layer?.NullValue ?? TCI_Export.NULL_VALUE,
                UtmZone = layer?.UtmZone ?? 0,
                UtmNS = layer?.UtmNS,
            };
        }

        /// <summary>
        /// The layer on the lattice: each cell takes the value of the layer's cell holding its
        /// centre, null outside it. No grid when the layer has none.
        /// </summary>
        private static SerializableGridLayer resample(SerializableGridLayer layer, SerializableGridLayer lattice, int columns, int rows)
        {
            var result = SerializableGridLayerHelpers.Clone(lattice, null);
            if (layer?.Grid == null)
            {
                return result;
            }

            var source = layer.ToRasterStore();
            var nullValue = lattice.NullValue;
            var north = lattice.Origin.Y + rows * lattice.PixelSize;
            var grid = new double[columns, rows];
            for (var x = 0; x < columns; x++)
            {
                for (var y = 0; y < rows; y++)
                {
                    var value = source.GetElevation(new Point(lattice.Origin.X + (x + 0.5) * lattice.PixelSize, north - (y + 0.5) * lattice.PixelSize));
                    grid[x, y] = value ?? nullValue;
                }
            }
            result.Grid = grid;
            return result;
        }

        private static double[,] combine(double[,] a, double[,] b, double nullValue, Func<double, double, double> operation)
        {
            var columns = a.GetLength(0);
            var rows = a.GetLength(1);
            var grid = new double[columns, rows];
            for (var x = 0; x < columns; x++)
            {
                for (var y = 0; y < rows; y++)
                {
                    grid[x, y] = a[x, y] == nullValue || b[x, y] == nullValue ? nullValue : operation(a[x, y], b[x, y]);
                }
            }
            return grid;
        }
    }
}
