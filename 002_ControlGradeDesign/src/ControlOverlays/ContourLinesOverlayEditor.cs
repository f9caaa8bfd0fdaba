/*
 * Edits a contour-line overlay on the map. In Create mode a left click, on the map or on a shape,
 * reads the elevation of the first active real surface under the point, stores that point and
 * elevation on the layer, traces the contours and runs the create command. A right click clears
 * the drawn shapes instead. Update copies the layer's traced polylines and labels into two
 * interactive vector layers, with the labels one z-index above the lines. Layer property changes
 * either retrace the contours or only redraw them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ControlGradeDesign.HelperCode;
using ControlOverlays.Models;
using Mapper;
using Shapes;

namespace ControlOverlays
{
    /// <summary>
    /// Editor of a contour-line guide. In Create mode a click picks the surface and the start
    /// elevation (the elevation under the click); in Edit mode the control window changes the
    /// interval and the style, and the contours are traced again.
    /// </summary>
    public class ContourLinesOverlayEditor : OverlayEditor
    {
        /// <summary>
        /// Kept index-aligned with the layer's polylines: entry i of each list belongs to polyline
        /// i.
        /// </summary>
        private readonly List<ShapePolyLine> _lineShapes = new List<ShapePolyLine>();
        private readonly List<ShapeText> _labelTexts = new List<ShapeText>();

        public ContourLinesOverlayEditor(MapControl mapper, ContourLinesOverlay layer)
            : base(mapper, layer)
        {
        }

        private ContourLinesOverlay _layer => Layer as ContourLinesOverlay;

        public override MappingCursorType CreateCursor => MappingCursorType.PickPoint;

        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
            {
                return;
            }
            processMouseDown(e.location_Real);
        }

        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
            {
                return;
            }
            // The shape event carries only WPF mouse arguments, so the pixel position is converted
            // to map coordinates here.
            processMouseDown(MapControl.CoordinateConverter.PixelToReal_Point(e.MouseButtonEventArgs.GetPosition(MapControl)));
        }

        private void processMouseDown(Point geoLocation)
        {
            // A right click clears the shapes but leaves the editor in Create mode, so a later
            // left click can still create.
            if (Mouse.RightButton == MouseButtonState.Pressed)
            {
                Clear();
                return;
            }
            // Surfaces that give no elevation at the point are skipped, and a null ElevationLayers
            // also gives null.
            var elevation = _layer.ElevationLayers?.OfType<ControlLayerManagement.Models.ElevationLayerVariables>()
                .Where(l => l.IsActiveRealSurface)
                .Select(l => l.GetElevation(geoLocation))
                .FirstOrDefault(z => z != null);
            if (elevation == null)
            {
                // no surface under the click
                CommonLib.HelperCode.Beeper.Beep(800, 200);
                return;
            }
            // These are set while still in Create mode, so OnLayerPropertyChanged does not trace
            // on each one; the mode is then left and the contours are traced once.
            _layer.BasePoint = geoLocation;
            _layer.StartElevation = elevation.Value;
            EditMode = OverlayEditMode.None;
            _layer.CalculateContours();
            Commands.CreateContourLines.Execute(_layer, MapControl);
        }

        public override void Update()
        {
            var lineCount = _layer.PolylineIndices.Count;
            // Shapes are rebuilt only when the polyline count changes, otherwise they are updated
            // in place. Ids do not overlap: with 3 lines the line ids are 1 to 3 and the label ids
            // are 4 to 6.
            if (_lineShapes.Count != lineCount)
            {
                Clear();
                for (var i = 0; i < lineCount; i++)
                {
                    _lineShapes.Add(new ShapePolyLine(new Point[] { }, _layer.LineColor, _layer.LineThickness, DashStyles.Solid, PenLineCap.Flat, id: i + 1));
                    _labelTexts.Add(new ShapeText(new Point(0, 0), "", Colors.Black, null, PointsToUnits(_layer.TextSize)) { Id = lineCount + i + 1 });
                }
            }

            var labels = _layer.Labels;
            for (var i = 0; i < lineCount; i++)
            {
                var line = _lineShapes[i];
                // A polyline with no points gets an empty array, and the filter below leaves it
                // off the map.
                line.Points = (_layer.GetPolylinePoints(i) ?? new List<Point>()).ToArray();
                line.LineColor = _layer.LineColor;
                line.LineWidth = _layer.LineThickness;

                var text = _labelTexts[i];
                // The layer's Labels must have at least one entry per polyline.
                var label = labels[i];
                text.Location = label.LabelPoint;
                text.Text = _layer.GetLabelText(label, i);
                text.Size = PointsToUnits(_layer.TextSize);
                text.TextAngle = Utility.GetTextAngle(label.LabelAngle);
            }

            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, new List<IShape>(_lineShapes.Where(l => l.Points.Any())));
            // With no labels the label layer is deleted rather than emptied, though the texts
            // above are still kept current.
            if (_layer.LabelType == ContourLabelType.None)
            {
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            }
            else
            {
                MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, new List<IShape>(_labelTexts));
            }
            SetZIndex(ZIndex);

            // The thumbnail is refreshed only when this is not the print editor.
            if (!_isPrintEditor)
            {
                _layer.UpdateThumbview();
            }
        }

        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
        }

        public override void Clear()
        {
            // Emptying both lists makes the next Update see a count mismatch and rebuild every
            // shape.
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            _lineShapes.Clear();
            _labelTexts.Clear();
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            // Changes to the trace inputs retrace the contours, display settings only redraw them,
            // and other property names get only the base handling.
            switch (args.PropertyName)
            {
                case nameof(ContourLinesOverlay.StartElevation):
                case nameof(ContourLinesOverlay.VerticalInterval):
                case nameof(ContourLinesOverlay.BasePoint):
                    // a layer being created is traced once its click has set both
                    if (EditMode != OverlayEditMode.Create)
                    {
                        _layer.CalculateContours();
                    }
                    break;
                case "Geometry":
                case nameof(ContourLinesOverlay.LineColor):
                case nameof(ContourLinesOverlay.LineThickness):
                case nameof(ContourLinesOverlay.LabelType):
                case nameof(ContourLinesOverlay.LabelDecimalPlaces):
                case nameof(ContourLinesOverlay.TextSize):
                    Update();
                    break;
            }
        }

        /// <summary>
        /// Called by the control window while it closes: editing ends with it.
        /// </summary>
        public void OnClosing()
        {
            ControlWindow = null;
            EditMode = OverlayEditMode.None;
        }

        public override Window CreateControlWindow()
        {
            // The window's DataContext is the layer itself, so the values it changes come back
            // here through OnLayerPropertyChanged.
            return new WindowContourLinesControls { DataContext = Layer, Owner = ParentWindow };
        }
    }
}
