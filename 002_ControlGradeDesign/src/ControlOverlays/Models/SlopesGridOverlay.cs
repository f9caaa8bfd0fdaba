/*
 * Builds a rotated rectangular grid of sample points around a center point and asks the elevation
 * layers for a slope and heading at each point. Each result is shown as an arrow half a cell long.
 * The grid's size, rotation and spacing are held in a few fields whose setters clamp one another
 * and increment a state counter. Six drag handles map back onto those fields through MoveVertex.
 * The thumbnail, the WPF drawing and the KML, shapefile and CSV exports all walk the same
 * column-then-row grid pattern and call GetSlopeLineEndPoint for each point, skipping points that
 * have no slope.
 */
using CommonLib.HelperCode;
using CommonLib.Models;
using CommonWindows.Extensions;
using ControlLayerManagement.Models;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using GongSolutions.Wpf.DragDrop.Utilities;
using ImportExportLib;
using Mapper;
using OxyPlot.Axes;
using OxyPlot.Series;
using SharpKml.Base;
using SharpKml.Dom;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using File = System.IO.File;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;
using Style = SharpKml.Dom.Style;

namespace ControlOverlays.Models
{
   /* Grid angle nodes
     
         *
         *
         *
         *
         *          node
         *           *                N
         *            \               |
         *             \  angle       |
         * ****************(c)****************
         *               |  (p)
         *               |
         *               |
         *               *
         *             node2

         */

   [DataContract]
   public class SlopesGridOverlay : LayerVariables, IGeometryLayer, IHasUtmZoneUtmNs, IHasElevationLayers, IExportToKml,
      IExportToShapefile, IExportToCsv, IDrawing
   {
      /// <summary>
      /// Prefix for the lazily built MapperId; it is followed directly by Id, so an Id of 7 gives
      /// "SlopesGridOverlay7".
      /// </summary>
      public const string MAPPER_ID_PREFIX = "SlopesGridOverlay";
      /// <summary>
      /// Handle indices shared by GetVertex and MoveVertex; VertexCount reports six handles, so
      /// valid indices run from 0 to 5.
      /// </summary>
      public const int VERTEX_INDEX_CENTER = 0;
      public const int VERTEX_INDEX_CELL_SIZE = 1;
      public const int VERTEX_LENGTH = 2;
      public const int VERTEX_WIDTH = 3;
      public const int VERTEX_LENGTH2 = 4;
      public const int VERTEX_WIDTH2 = 5;
      /// <summary>
      /// Lower bound applied by the constructor and the CellSize setter; the AreaWidth and
      /// AreaLength setters in turn keep each side at least twice the cell size.
      /// </summary>
      public static double MIN_CELL_SIZE = 25;
      public static int MAX_DECIMAL_PLACES = 6;

      private Canvas _thumbviewCanvas;

      /// <summary>
      /// Hemisphere letter that is appended to UtmZone to form zone strings such as "33S" for
      /// coordinate conversion in the exports.
      /// </summary>
      private string _utmZoneNs_ = "S";
      private LayerVariablesCollection _elevationLayers;
      private Point _center;
      private int _utmZone = 0;
      /// <summary>
      /// Rotation in degrees; the geometry code passes 90 - Angle as the direction to
      /// Utility.MovePoint and OffsetLine.
      /// </summary>
      private double _angle = 90;

      private double _areaWidth;
      private double _areaLength;
      private ElevationsGridSourceMode _elevationsSourceMode = ElevationsGridSourceMode.ActiveOrSelectedLayer;
      private double _cellSize = 50;

      private double _slopeAreaPercent = 50;
      /// <summary>
      /// Cache for LineBrush, built from _lineColor on first read; the LineColor setter clears it
      /// so the next read picks up the new color.
      /// </summary>
      private Brush _lineBrush;
      private Color _lineColor = Colors.Blue;
      private double _lineThickness = 1;

      /// <summary>
      /// Incremented by the setters that change geometry or appearance and exposed through
      /// StateCounter, so callers can tell that the drawing is out of date.
      /// </summary>
      protected volatile int _stateCounter = 0;
      private string _mapperId;
      /// <summary>
      /// Reused by every thumbnail render; CreateThumbview resets its pixel size, origin and
      /// geographic size on each call.
      /// </summary>
      private readonly GeoToPixelTransform _geoToPixelTransform = new GeoToPixelTransform();
      private readonly CoordsConvert _coordinateConversion = new CoordsConvert();

      public SlopesGridOverlay()
      {
         // Registers the properties the overlay editor can change; area length and width are not
         // among them and change only through the handles or the area setters.
         _displayName = "Flow Directions";
         LinkedToSurfaces = true;
         OverlayEditor.InitializeProperties(this, new[]
         {
            nameof(Angle),
            nameof(CellSize),
            nameof(ElevationsSourceMode),
            nameof(LineColor),
            nameof(LineThickness),
            nameof(SlopeAreaPercent),
            nameof(LinkedToSurfaces)
         });
      }

      /// <summary>
      /// Only the cell size is clamped here. Area length and width are written straight to the
      /// fields, so the setters' minimum of twice the cell size does not apply, and no change
      /// events or state counter updates fire.
      /// </summary>
      public SlopesGridOverlay(LayerVariablesCollection elevationLayers, Point center, double cellSize, double angle,
         double areaLength, double areaWidth) : this()
      {
         _elevationLayers = elevationLayers;
         _center = center;
         _cellSize = cellSize;
         if (_cellSize < MIN_CELL_SIZE) _cellSize = MIN_CELL_SIZE;
         _angle = angle;

         _areaWidth = areaWidth;
         _areaLength = areaLength;
      }

      [XmlIgnore]
      public LayerVariablesCollection ElevationLayers
      {
         get => _elevationLayers;
         set
         {
            // Changing the layer list does not increment the state counter.
            if (_elevationLayers == value) return;
            _elevationLayers = value;
            OnPropertyChanged(nameof(ElevationLayers));
         }
      }

      [DataMember]
      public Point Center
      {
         get => _center;
         set
         {
            // Every assignment increments the counter and raises the event, even when the point is
            // unchanged.
            _center = value;
            _stateCounter++;
            OnPropertyChanged(nameof(Center));
         }
      }

      [DataMember]
      public int UtmZone
      {
         get => _utmZone;
         set
         {
            // Zone and hemisphere are only used for export conversions, so neither setter
            // increments the state counter.
            _utmZone = value;
            OnPropertyChanged(nameof(UtmZone));
         }
      }

      [DataMember]
      public string UtmNs
      {
         get => _utmZoneNs_;
         set
         {
            _utmZoneNs_ = value;
            OnPropertyChanged(nameof(UtmNs));
         }
      }

      [DataMember]
      public double Angle
      {
         get => _angle;
         set
         {
            // Returns early when setValue reports no change, so setting the same angle leaves
            // StateCounter untouched.
            if (!setValue(ref _angle, value)) return;
            _angle = value;
            _stateCounter++;
         }
      }

      [DataMember]
      public double CellSize
      {
         get => _cellSize;
         set
         {
            // Clamps the value, then grows either area side that is now shorter than two cells.
            // For example, with a length of 80 and a new cell size of 50, 50 exceeds 40, so the
            // length becomes 100 and AreaLength is raised as changed.
            double saneValue = value;
            if (value < MIN_CELL_SIZE) saneValue = MIN_CELL_SIZE;
            _cellSize = saneValue;

            bool changingLength = false;
            if (_cellSize > _areaLength / 2.0)
            {
               _areaLength = _cellSize * 2.0;
               changingLength = true;
            }

            bool changingWidth = false;
            if (_cellSize > _areaWidth / 2.0)
            {
               _areaWidth = _cellSize * 2.0;
               changingWidth = true;
            }

            _stateCounter++;
            OnPropertyChanged(nameof(CellSize));
            // SlopeAreaSize is derived from CellSize, so listeners are told that it changed as
            // well.
            OnPropertyChanged(nameof(SlopeAreaSize));
            if (changingLength) OnPropertyChanged(nameof(AreaLength));
            if (changingWidth) OnPropertyChanged(nameof(AreaWidth));
         }
      }

      [DataMember]
      public double SlopeAreaPercent
      {
         get => _slopeAreaPercent;
         set
         {
            // Clamped to the 0 to 100 range, so 150 is stored as 100 and -5 is stored as 0.
            _slopeAreaPercent = value;
            if (_slopeAreaPercent < 0)
               _slopeAreaPercent = 0;
            else if (_slopeAreaPercent > 100) _slopeAreaPercent = 100;
            _stateCounter++;
            OnPropertyChanged(nameof(SlopeAreaPercent));
            OnPropertyChanged(nameof(SlopeAreaSize));
         }
      }

      [XmlIgnore]
      public double SlopeAreaSize => CellSize * SlopeAreaPercent / 100;

      [DataMember]
      public double AreaWidth
      {
         get => _areaWidth;
         set
         {
            // Keeps the width at no less than two cells; with a cell size of 50, a value of 60 is
            // stored as 100.
            var minimum = 2.0 * _cellSize;
            var adjustedValue = value < minimum ? minimum : value;
            _areaWidth = adjustedValue;
            _stateCounter++;
            OnPropertyChanged(nameof(AreaWidth));
         }
      }

      [DataMember]
      public double AreaLength
      {
         get => _areaLength;
         set
         {
            var minimum = 2.0 * _cellSize;
            var adjustedValue = value < minimum ? minimum : value;
            _areaLength = adjustedValue;
            _stateCounter++;
            OnPropertyChanged(nameof(AreaLength));
         }
      }

      [DataMember]
      public ElevationsGridSourceMode ElevationsSourceMode
      {
         get => _elevationsSourceMode;
         set
         {
            // Decides whether GetSurfaceLayer also requires each layer to be selected.
            _elevationsSourceMode = value;
            _stateCounter++;
            OnPropertyChanged(nameof(ElevationsSourceMode));
         }
      }

      [DataMember]
      public Color LineColor
      {
         get => _lineColor;
         set
         {
            if (_lineColor == value) return;
            _lineColor = value;
            // Drops the cached brush so that LineBrush rebuilds it with the new color.
            _lineBrush = null;
            _stateCounter++;
            OnPropertyChanged(nameof(LineColor));
         }
      }

      [XmlIgnore]
      public Brush LineBrush => _lineBrush ??= new SolidColorBrush(_lineColor);

      [DataMember]
      public double LineThickness
      {
         get => _lineThickness;
         set
         {
            if (_lineThickness == value) return;
            _lineThickness = value;
            _stateCounter++;
            OnPropertyChanged(nameof(LineThickness));
         }
      }

      [XmlIgnore] public int StateCounter => _stateCounter;

      /// <summary>
      /// Same point as HCenterLineEnd: half the area length from Center in the length direction.
      /// Dragging this handle sets both the length and the angle.
      /// </summary>
      [XmlIgnore] public Point LengthNodePoint => Utility.MovePoint(Center, AreaLength / 2, 90 - Angle);

      /// <summary>
      /// Opposite end of the length axis; dragging it changes only the length.
      /// </summary>
      [XmlIgnore] public Point LengthNodePoint2 => Utility.MovePoint(Center, AreaLength / 2, 270 - Angle);

      /// <summary>
      /// Half the width from Center in the direction 180 - Angle, which is also where
      /// VCenterLineStart lies.
      /// </summary>
      [XmlIgnore] public Point WidthNodePoint => Utility.MovePoint(Center, AreaWidth / 2, 180 - Angle);

      [XmlIgnore] public Point WidthNodePoint2 => Utility.MovePoint(Center, AreaWidth / 2, 360 - Angle);

      /// <summary>
      /// Cell size handle, placed a full CellSize from Center in the length direction; MoveVertex
      /// reads the drag distance back as the new cell size.
      /// </summary>
      [XmlIgnore] public Point CellSizeNodePoint => Utility.MovePoint(Center, CellSize, 90 - Angle);

      [XmlIgnore]
      public override string MapperId
      {
         get
         {
            // Built on first read from the prefix and Id; an assigned value replaces it.
            _mapperId ??= $"{MAPPER_ID_PREFIX}{Id}";
            return _mapperId;
         }
         set => _mapperId = value;
      }

      // Points needed for painting and feature export

      [XmlIgnore]
      public Point HCenterLineStart
      {
         get
         {
            // Start of the length axis, half of AreaLength from Center in the direction opposite
            // HCenterLineEnd, so the full line spans AreaLength through Center.
            var angleToUse = 90 - Angle;
            var endPoint = Utility.MovePoint(Center, AreaLength / 2.0, angleToUse + 180);
            return endPoint;
         }
      }

      [XmlIgnore]
      public Point HCenterLineEnd
      {
         get
         {
            var angleToUse = 90 - Angle;
            var endPoint = Utility.MovePoint(Center, AreaLength / 2.0, angleToUse);
            return endPoint;
         }
      }

      [XmlIgnore]
      public Point VCenterLineStart
      {
         get
         {
            // The width axis turns the length direction by +90 and -90 degrees and spans AreaWidth
            // through Center.
            var angleToUse = 90 - Angle;
            var startPoint = Utility.MovePoint(Center, AreaWidth / 2.0, angleToUse + 90);
            return startPoint;
         }
      }

      [XmlIgnore]
      public Point VCenterLineEnd
      {
         get
         {
            var angleToUse = 90 - Angle;
            var endPoint = Utility.MovePoint(Center, AreaWidth / 2.0, angleToUse - 90);
            return endPoint;
         }
      }

      protected override BitmapSource CreateThumbview(int width, int height)
      {
         // Returns a cached bitmap first; all later steps build a new one.
         var result = GetCachedThumbview(width, height);
         if (result != null) return result;

         // Zero-sized requests yield null without touching the canvas.
         if (width == 0 || height == 0) return null;
         _thumbviewCanvas ??= new Canvas { SnapsToDevicePixels = true };
         _thumbviewCanvas.Children.Clear();
         // Renders only while the editor is a SlopesGridOverlayEditor; otherwise the result is
         // null, even though the canvas has already been cleared.
         if (!(Editor is SlopesGridOverlayEditor))
         {
            return null;
         }

         var angleToUse = 90 - Angle;
         var startPoint = HCenterLineStart;
         var endPoint = HCenterLineEnd;
         var startPoint2 = VCenterLineStart;
         var endPoint2 = VCenterLineEnd;

         // Left of center point                     
         Utility.OffsetLine(startPoint, endPoint, -AreaWidth / 2, angleToUse + 90, out var offsetStart, out var offsetEnd);

         // Right of center point      
         Utility.OffsetLine(startPoint, endPoint, AreaWidth / 2, angleToUse + 90, out var offsetStart2, out var offsetEnd2);

         // Calculate some stuff for the grid
         var imageRatio = width / (double)height;

         // And display the grid in a geographic context
         _geoToPixelTransform.PixelSize = new Size(width, height);
         // Fits the four outer corners into a geographic window with the bitmap's aspect ratio,
         // passing 1.2 as the scale factor. The transform takes that window's origin and size.
         _geoToPixelTransform.GeoOrigin =
                 Utility.GetAdjustedExtent(new List<Point>() { offsetStart, offsetStart2, offsetEnd2, offsetEnd },
                     imageRatio, 1.2, out var geoSize);
         _geoToPixelTransform.GeoSize = geoSize;
         int halfCellCountLength = 0;
         int halfCellCountWidth = 0;
         if (CellSize > 0)
         {
            // Counts the whole cells on each side of Center; with AreaWidth 200 and CellSize 50
            // this is 2, giving five lines at offsets -100, -50, 0, 50 and 100.
            halfCellCountLength = (int)Math.Floor(AreaWidth / 2.0 / CellSize);
            halfCellCountWidth = (int)Math.Floor(AreaLength / 2.0 / CellSize);
         }

         var lineCountWidth = 1 + 2 * halfCellCountLength;
         var lineCountHeight = 1 + 2 * halfCellCountWidth;

         // The first pass draws the grid lines parallel to the width axis, stepping one cell at a
         // time along the length direction.
         var vOffset = -halfCellCountWidth * CellSize;
         for (int i = 0; i < lineCountHeight; i++)
         {
            Utility.OffsetLine(startPoint2, endPoint2, vOffset, angleToUse, out offsetStart, out offsetEnd);

            var offsetStartPixel = _geoToPixelTransform.GetPixelCoordinate(offsetStart);
            var offsetEndPixel = _geoToPixelTransform.GetPixelCoordinate(offsetEnd);
            var path = Utility.CreateLinePath(offsetStartPixel, offsetEndPixel, Colors.LightGray, 0.5,
                System.Windows.Media.DashStyles.Solid, true);
            _thumbviewCanvas.Children.Add(path);
            vOffset += CellSize;
         }

         // The second pass draws the lines parallel to the length axis and places an arrow at
         // every grid crossing along each one.
         var hOffset = -halfCellCountLength * CellSize;
         for (int i = 0; i < lineCountWidth; i++)
         {
            Utility.OffsetLine(startPoint, endPoint, hOffset, angleToUse + 90, out offsetStart, out offsetEnd);
            var offsetStartPixel = _geoToPixelTransform.GetPixelCoordinate(offsetStart);
            var offsetEndPixel = _geoToPixelTransform.GetPixelCoordinate(offsetEnd);
            var path = Utility.CreateLinePath(offsetStartPixel, offsetEndPixel, Colors.LightGray, 0.5,
                System.Windows.Media.DashStyles.Solid, true);
            _thumbviewCanvas.Children.Add(path);

            // Also display the arrow
            var lineCenter = Utility.GetCenter(offsetStart, offsetEnd);
            // vOffset is shared with the first pass and must be reset for every column so that
            // each column starts at the first row.
            vOffset = -halfCellCountWidth * CellSize;
            for (int j = 0; j < lineCountHeight; j++)
            {
               var offsetPoint = Utility.OffsetPoint(lineCenter, vOffset, angleToUse);
               // Points with no slope, or no surface under them, get no arrow, but their grid
               // lines are still drawn.
               var slopeLine = GetSlopeLineEndPoint(offsetPoint);
               bool showArrow = slopeLine.HasSlope;
               var headPoint = slopeLine.EndPoint;
               if (showArrow)
               {
                  var calcPoint = _geoToPixelTransform.GetPixelCoordinate(offsetPoint);
                  var headPoint2 = _geoToPixelTransform.GetPixelCoordinate(headPoint);
                  path = Utility.CreateLinePath(calcPoint, headPoint2, LineColor, 1);
                  _thumbviewCanvas.Children.Add(path);
               }

               vOffset += CellSize;
            }

            hOffset += CellSize;
         }

         // Only a non-null render is stored in the cache.
         result = _thumbviewCanvas.RenderToBitmap(new Size(width, height));
         if (result != null) SetCacheThumbview(result);
         return result;
      }

      public bool MoveVertex(int vertex, int feature, Point coordinates)
      {
         switch (vertex)
         {
            case VERTEX_INDEX_CENTER:
               Center = coordinates;
               break;
            case VERTEX_INDEX_CELL_SIZE:
               {
                  // The distance from Center becomes the cell size, which the CellSize setter
                  // clamps and which may grow the area.
                  var cellSize = (Center - coordinates).Length;
                  CellSize = cellSize;
                  break;
               }
            case VERTEX_LENGTH:
               {
                  // Converts the drag direction back into the overlay's angle convention, the
                  // inverse of 90 - Angle; a drag direction of 120 gives -30, which is wrapped to
                  // 330.
                  var distance = Utility.GetDistanceAngle(Center, coordinates, out double angleToUse);
                  angleToUse = 90 - angleToUse;
                  if (angleToUse < 0) angleToUse += 360;

                  bool angleChanged = false;
                  // Writes the field directly instead of going through the Angle setter, so the
                  // Angle change event can be raised after the length update.
                  if (_angle != angleToUse)
                  {
                     _angle = angleToUse;
                     _stateCounter++;
                     angleChanged = true;
                  }

                  // The handle sits at half the length, so the distance is doubled; the setter
                  // still enforces the minimum of two cells.
                  AreaLength = distance * 2;

                  if (angleChanged) OnPropertyChanged(nameof(Angle));
                  break;
               }
            case VERTEX_LENGTH2:
               {
                  // The second length handle only resizes and never rotates the grid.
                  var length = (Center - coordinates).Length;
                  AreaLength = length * 2;
                  break;
               }
            case VERTEX_WIDTH:
            case VERTEX_WIDTH2:
               {
                  // Both width handles resize the width symmetrically about Center.
                  var width = (Center - coordinates).Length;
                  AreaWidth = width * 2;
                  break;
               }
            default:
               // Unknown indices are reported as not moved.
               return false;
         }

         return true;
      }

      public bool AddVertex(Point coordinates, int segment)
      {
         // The grid has a fixed set of handles, so adding, inserting and deleting vertices are all
         // refused with false.
         return false;
      }

      public bool InsertVertex(int vertex1, int vertex2, Point newPoint)
      {
         return false;
      }

      public bool DeleteVertex(int index)
      {
         return false;
      }

      public GeometryState GetGeometryState()
      {
         // No geometry snapshot is kept; ApplyGeometryState ignores any state passed to it.
         return null;
      }

      public void ApplyGeometryState(GeometryState state)
      {
      }

      public GeometryValidityErrors IsGeometryValidAndTryFix()
      {
         // Geometry is always reported as valid.
         return GeometryValidityErrors.None;
      }

      public Point GetVertex(int vertex)
      {
         switch (vertex)
         {
            case VERTEX_INDEX_CENTER:
               return Center;
            case VERTEX_INDEX_CELL_SIZE:
               return CellSizeNodePoint;
            case VERTEX_LENGTH:
               return LengthNodePoint;
            case VERTEX_WIDTH:
               return WidthNodePoint;
            case VERTEX_LENGTH2:
               return LengthNodePoint2;
            case VERTEX_WIDTH2:
               return WidthNodePoint2;
            default:
               // Unknown indices return the origin instead of throwing an exception.
               return new Point(0, 0);
         }
      }

      public int VertexCount => 6;

      public ElevationLayerVariables GetSurfaceLayer(Point location)
      {
         var elevationLayers = ElevationLayers;
         var sourceMode = ElevationsSourceMode;
         // A missing or empty layer list means no surface for any location.
         if (elevationLayers == null || elevationLayers.Count == 0) return null;
         var count = elevationLayers.Count;
         // Returns the first layer, in collection order, that passes every filter and has an
         // elevation at the location, so earlier layers win where layers overlap.
         for (var i = 0; i < count; i++)
         {
            if (elevationLayers[i] is not ElevationLayerVariables layer) continue;
            if (!layer.IsActive) continue;
            // Overlay layers are skipped unless their surface type is FlowDirections.
            if (layer.IsOverlay && layer.SurfaceType != SurfaceType.FlowDirections) continue;
            if (sourceMode == ElevationsGridSourceMode.SelectedLayers && !layer.IsSelected) continue;
            var dValue = layer.GetElevation(location);
            if (!dValue.HasValue) continue;
            return layer;
         }

         return null;
      }

      public (bool HasSlope, Point EndPoint, double Slope, double Heading) GetSlopeLineEndPoint(Point location)
      {
         if (CellSize == 0) return (false, new Point(), 0.0, 0.0);
         var layer = GetSurfaceLayer(location);
         if (layer == null) return (false, new Point(), 0.0, 0.0);
         // Sizes the estimation window in grid pixels, with a minimum of 3; a SlopeAreaSize of 25
         // on a pixel size of 2 gives 12, which the next step makes 13.
         int gridCellCount = Math.Max(3, (int)(SlopeAreaSize / layer.GridLayer.PixelSize));
         // Forces an odd count so the window has a center pixel at the location.
         if (gridCellCount % 2 == 0) gridCellCount++;
         var calc = TopoLib.GridCalcs.GetSlopeAndHeadingAtPoint(
            layer.GridLayer.Grid, layer.GridLayer.Envelope, CellSize,
            layer.GridLayer.NullValue, location, gridCellCount);
         // A null result from the slope calculation, like a missing layer or a zero cell size,
         // yields HasSlope false and zeroed values.
         if (calc == null) return (false, new Point(), 0.0, 0.0);
         // Arrow length is half a cell, pointing along the returned heading from the sample point.
         double lineLength = CellSize / 2.0;
         var endPoint = Utility.MovePoint(location, lineLength, calc.Value.Heading);
         return (true, endPoint, calc.Value.Slope, calc.Value.Heading);
      }

      [XmlIgnore]
      public List<Point> GridPoints
      {
         get
         {
            // Produces the same points that GetDrawing and the thumbnail use for arrows, ordered
            // column by column and row by row within each column. A 200 by 300 area with 50-unit
            // cells gives 5 × 7 = 35 points.
            var locations = new List<Point>();
            var angleToUse = 90 - Angle;
            var startPoint = HCenterLineStart;
            var endPoint = HCenterLineEnd;

            // Left of center point                     
            Utility.OffsetLine(startPoint, endPoint, -AreaWidth / 2, angleToUse + 90, out var offsetStart, out var offsetEnd);

            int halfCellCountLength = 0;
            int halfCellCountWidth = 0;
            if (CellSize > 0)
            {
               halfCellCountLength = (int)Math.Floor(AreaWidth / 2.0 / CellSize);
               halfCellCountWidth = (int)Math.Floor(AreaLength / 2.0 / CellSize);
            }

            var lineCountWidth = 1 + 2 * halfCellCountLength;
            var lineCountHeight = 1 + 2 * halfCellCountWidth;

            var hOffset = -halfCellCountLength * CellSize;
            for (int i = 0; i < lineCountWidth; i++)
            {
               Utility.OffsetLine(startPoint, endPoint, hOffset, angleToUse + 90, out offsetStart, out offsetEnd);

               var lineCenter = Utility.GetCenter(offsetStart, offsetEnd);
               var vOffset = -halfCellCountWidth * CellSize;
               for (int j = 0; j < lineCountHeight; j++)
               {
                  var offsetPoint = Utility.OffsetPoint(lineCenter, vOffset, angleToUse);
                  locations.Add(offsetPoint);
                  vOffset += CellSize;
               }

               hOffset += CellSize;
            }

            return locations;
         }
      }

      public Folder GetKmlFeatures(int startStyleId, out List<Style> styles)
      {
         // One line style is created, and its id is built from startStyleId so the caller can keep
         // ids unique across layers.
         var style = new Style { Id = $"lineStyle{startStyleId}" };
         // Channels are passed in alpha, blue, green, red order to match KML's aabbggrr color
         // layout.
         var ls = new LineStyle
         { Color = new Color32(LineColor.A, LineColor.B, LineColor.G, LineColor.R), Width = LineThickness };
         style.Line = ls;
         var retval = new Style[] { style };
         styles = retval.ToList();
         // An empty display name falls back to "Flow Directions" as the folder name.
         var folder = new Folder { Name = string.IsNullOrEmpty(DisplayName) ? "Flow Directions" : DisplayName };
         var _ = new CoordsConvert();
         var zone = $"{UtmZone}{UtmNs}";
         var styleUri = new Uri($"#{style.Id}", UriKind.Relative);
         // Each point that has a slope becomes one placemark that holds the arrow shaft and a
         // two-segment head sharing the style.
         foreach (var location in GridPoints)
         {
            var slopeLine = GetSlopeLineEndPoint(location);
            bool showArrow = slopeLine.HasSlope;
            var headPoint = slopeLine.EndPoint;
            if (!showArrow) continue;
            var showToPoints = new List<Point> { location, headPoint };
            var line = CreateKmlLineString(showToPoints, null, zone);
            // Head length is a sixth of a cell, clamped to 2 to 10; a cell of 50 gives about 8.3,
            // and a cell of 100 is capped at 10.
            double arrowHeadLength = CellSize / 6;
            if (arrowHeadLength > 10) arrowHeadLength = 10;
            else if (arrowHeadLength < 2) arrowHeadLength = 2;
            var arrowHeadPoints = Utility.GetArrowPoints(location, headPoint, arrowHeadLength, true);
            var arrowPointList = new List<Point>
            {
               arrowHeadPoints[2],
               headPoint,
               arrowHeadPoints[3]
            };
            var lineArrow = CreateKmlLineString(arrowPointList, null, zone);
            var geo = new MultipleGeometry();
            geo.AddGeometry(line);
            geo.AddGeometry(lineArrow);
            var placemark = new Placemark
            {
               StyleUrl = styleUri,
               Geometry = geo
            };
            folder.AddFeature(placemark);
         }

         return folder;
      }

      public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
      {
         // A new feature set is created only when the caller passes null; a feature set that is
         // passed in is reused, so it must already have the Layer, Angle and Slope columns in that
         // order.
         if (featureSet == null)
         {
            featureSet = new FeatureSet(FeatureType.Line);
            featureSet.DataTable.Columns.Add(new DataColumn("Layer", typeof(String)));
            featureSet.DataTable.Columns.Add(new DataColumn("Angle", typeof(double)));
            featureSet.DataTable.Columns.Add(new DataColumn("Slope", typeof(double)));
            // The projection follows the export mode, and any other mode throws an exception.
            featureSet.Projection = csvExportMode switch
            {
               CsvExportMode.LocalUTM => GetUTMProjectionInfo(UtmZone, UtmNs),
               CsvExportMode.GeographicWGS1984 => KnownCoordinateSystems.Geographic.World.WGS1984,
               _ => throw new NotSupportedException($"Whelp! We don't seem to support this here: {csvExportMode}")
            };
            featureSet.CoordinateType = CoordinateType.Planar;
         }

         var shapes = new List<IFeature>();
         var _ = new CoordsConvert();
         var zone = $"{UtmZone}{UtmNs}";
         double endLat = 0, endLon = 0, startLat = 0, startLon = 0;
         foreach (var location in GridPoints)
         {
            var slopeLine = GetSlopeLineEndPoint(location);
            bool showArrow = slopeLine.HasSlope;
            var headPoint = slopeLine.EndPoint;
            double slope = slopeLine.Slope;
            double heading = slopeLine.Heading;
            if (!showArrow) continue;
            // Turns the heading into 90 - heading, wrapped into the range -180 to 180; a heading
            // of 300 becomes -210 and then 150, and a heading of 0 becomes 90.
            heading = 90 - heading;
            if (heading > 180) heading -= 360;
            else if (heading < -180) heading += 360;
            // The exported slope has the opposite sign from the slope calculation.
            slope = -slope;
            switch (csvExportMode)
            {
               case CsvExportMode.LocalUTM:
                  // In UTM mode the start and end points are written unchanged, with X as easting
                  // and Y as northing.
                  startLon = location.X;
                  startLat = location.Y;
                  endLon = headPoint.X;
                  endLat = headPoint.Y;
                  break;
               case CsvExportMode.GeographicWGS1984:
                  // Northing is passed before easting, and the zone string combines the zone
                  // number and hemisphere.
                  CoordsConvert.IUTM2LatLon(
                     location.Y, location.X,
                     zone, ref startLat, ref startLon);
                  CoordsConvert.IUTM2LatLon(
                     headPoint.Y, headPoint.X,
                     zone, ref endLat, ref endLon);
                  break;
               default:
                  throw new NotSupportedException($"Whelp! We don't seem to support this here: {csvExportMode}");
            }

            var showToPoints = new List<Coordinate>
            {
               new Coordinate(startLon, startLat), new Coordinate(endLon, endLat)
            };

            var lineString = new DotSpatial.Topology.LineString(showToPoints);
            // Each line is added to the shared feature set and also returned, so one set can
            // collect features from several calls.
            var shape = featureSet.AddFeature(lineString);
            shape.DataRow.BeginEdit();
            // Row positions match the columns created above: 0 is Layer, 1 is Angle and 2 is
            // Slope.
            shape.DataRow[0] = DisplayName;
            shape.DataRow[1] = heading;
            shape.DataRow[2] = slope;
            shape.DataRow.EndEdit();
            shapes.Add(shape);
         }

         return shapes;
      }

      public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',',
         bool includeHeaders = true, bool useCultureInvariantNumbers = false)
      {
         var zone = $"{UtmZone}{UtmNs}";
         // Invariant culture makes decimal separators independent of the user's locale.
         var culture = useCultureInvariantNumbers ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;
         if (includeHeaders)
         {
            var headers = csvExportMode == CsvExportMode.GeographicWGS1984
               ? new[] { "Longitude", "Latitude", "Angle", "Slope" }
               : new[] { "Easting", "Northing", "Angle", "Slope" };
            // Header labels follow the export mode, geographic or projected.
            yield return string.Join(delimiter.ToString(), headers);
         }
         double startLat = 0, startLon = 0;
         // The method is an iterator, so no slopes are computed and no unsupported-mode exception
         // is thrown until the caller enumerates the results.
         foreach (var location in GridPoints)
         {
            var slopeLine = GetSlopeLineEndPoint(location);
            bool showArrow = slopeLine.HasSlope;
            double slope = slopeLine.Slope;
            double heading = slopeLine.Heading;
            // Points without a slope produce no row, so the row count can be smaller than the grid
            // size.
            if (!showArrow) continue;
            // Heading and slope are converted in the same way as in the shapefile export, so both
            // exports agree.
            heading = 90 - heading;
            if (heading > 180) heading -= 360;
            else if (heading < -180) heading += 360;
            slope = -slope;
            switch (csvExportMode)
            {
               case CsvExportMode.LocalUTM:
                  // Only the arrow's start point is exported; the end point is not included.
                  startLat = location.Y;
                  startLon = location.X;
                  break;
               case CsvExportMode.GeographicWGS1984:
                  CoordsConvert.IUTM2LatLon(
                     location.Y, location.X,
                     zone, ref startLat, ref startLon);
                  break;
               default:
                  throw new NotSupportedException($"Whelp! We don't seem to support this here: {csvExportMode}");
            }

            // Column order is longitude or easting, then latitude or northing, then heading, then
            // slope. A header row is written when asked for, and the numbers use the invariant
            // culture when asked for.
            var values = new[]
            {
               startLon,
               startLat,
               heading,
               slope
            };

            yield return string.Join(delimiter.ToString(), values.Select(v => v.ToString(culture)));
         }
      }

      public System.Windows.Media.Drawing GetDrawing()
      {
         // Create the arrows
         var result = new DrawingGroup();
         // Cell counts fall back to zero when the cell size is not positive, leaving only the
         // center row and column.
         int halfCellCountLength = 0;
         int halfCellCountWidth = 0;
         if (CellSize > 0)
         {
            halfCellCountLength = (int)Math.Floor(AreaWidth / 2.0 / CellSize);
            halfCellCountWidth = (int)Math.Floor(AreaLength / 2.0 / CellSize);
         }

         var angleToUse = 90 - Angle;
         var startPoint = HCenterLineStart;
         var endPoint = HCenterLineEnd;
         var lineCountWidth = 1 + 2 * (int)Math.Floor(AreaWidth / 2.0 / CellSize);
         var lineCountHeight = 1 + 2 * (int)Math.Floor(AreaLength / 2.0 / CellSize);
         var hOffset = -halfCellCountLength * CellSize;
         for (int i = 0; i < lineCountWidth; i++)
         {
            Utility.OffsetLine(startPoint, endPoint, hOffset, angleToUse + 90, out var offsetStart, out var offsetEnd);

            // Also display the arrow
            var lineCenter = Utility.GetCenter(offsetStart, offsetEnd);
            var vOffset = -halfCellCountWidth * CellSize;
            for (int j = 0; j < lineCountHeight; j++)
            {
               var offsetPoint = Utility.OffsetPoint(lineCenter, vOffset, angleToUse);

               var slopeLine = GetSlopeLineEndPoint(offsetPoint);
               bool showArrow = slopeLine.HasSlope;
               Point headPoint = slopeLine.EndPoint;
               if (showArrow)
               {
                  // Same head length rule as the KML export: a sixth of a cell, kept between 2 and
                  // 10.
                  double arrowHeadLength = CellSize / 6;
                  if (arrowHeadLength > 10) arrowHeadLength = 10;
                  else if (arrowHeadLength < 2) arrowHeadLength = 2;
                  var arrow = Utility.CreateArrowGeometry(offsetPoint, headPoint,
                      false, true, arrowHeadLength, LineColor, LineThickness,
                      System.Windows.Media.DashStyles.Solid, true);
                  // The pen width comes from the field and the brush from the cached LineBrush.
                  var geoDrawing = new System.Windows.Media.GeometryDrawing
                  {
                     Geometry = arrow,
                     Pen = new System.Windows.Media.Pen(LineBrush, _lineThickness)
                  };
                  // Freezing makes each drawing immutable, which lets WPF share it without
                  // tracking changes.
                  geoDrawing.Freeze();
                  result.Children.Add(geoDrawing);
               }

               vOffset += CellSize;
            }

            hOffset += CellSize;
         }

         // The whole group is frozen before it is returned, so callers cannot add children to it.
         result.Freeze();
         return result;
      }

      public override string TypeAndName
      {
         get
         {
            // An empty display name yields the generic label without a quoted name.
            if (string.IsNullOrEmpty(DisplayName)) return "Flow directions grid";
            return $"Flow directions grid \"{DisplayName}\"";
         }
      }
   }
}
