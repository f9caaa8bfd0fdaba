/*
 * Lets the user edit a profile line on the map and keeps its elevation and slope charts current.
 * Vertices are draggable nodes drawn over a polyline labelled A and B. A red candidate node near
 * the cursor inserts a vertex when left-clicked, and right-clicking a vertex deletes it. Layer
 * property changes call Update, which redraws the map shapes, and UpdateProfile, which samples one
 * or two layers in parallel and fills the selected OxyPlot chart. The samples are cached in fields
 * that ExportToCsv reads, so export has data only after UpdateProfile has run with a control
 * window open.
 */
using ControlGradeDesign.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using CommonLib.HelperCode;
using Mapper;
using Mapper.HelperCode;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using Shapes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ControlProfile
{
    /// <summary>
    /// Map overlay editor for a profile layer; each map shape is created lazily by a property over
    /// a backing field ending in an underscore, so it is built once and reused on every redraw.
    /// </summary>
    public class ProfileEditor : OverlayEditor
    {
        /// <summary>
        /// Exact key of the candidate node; the drag handlers also accept keys that start with this
        /// text.
        /// </summary>
        private const string POTENTIAL_NODE_NAME = "ProfilePNode";
        private const string POTENTIAL_NODE_LAYER_NAME = "ProfilePotentialNode";
        /// <summary>
        /// Null until CreateControlWindow runs; until then UpdateProfile does nothing and the
        /// sample caches stay empty.
        /// </summary>
        private WindowProfile _controlWindow;
        /// <summary>
        /// Sample caches written by UpdateProfile and read by ExportToCsv, which reads the values
        /// list and the slopes list of a layer with the same index, so each pair must have the same
        /// length.
        /// </summary>
        private List<PointData> _distancesAndValues1;
        private List<PointData> _distancesAndSlopes1;
        private List<PointData> _distancesAndValues2;
        private List<PointData> _distancesAndSlopes2;
        /// <summary>
        /// Location and index of the candidate vertex set by showPotentialNode; a left click
        /// inserts it between vertex _potentialPointIndex and the next one, and the index is -1
        /// when no candidate is close enough.
        /// </summary>
        private Point _potentialPoint;
        private int _potentialPointIndex;
        private NodeList _nodes_;
        private DraggablePoint _potentialNode_;
        private ShapeText _pointAText_;
        private ShapeText _pointBText_;
        private ShapePolyLine _polylineShape_;

        private NodeList _nodes
        {
            // Built with the layer's MapperId; the handlers skip drag keys that do not start with
            // that id or the candidate node name.
            get { return _nodes_ ?? (_nodes_ = new NodeList(Layer.MapperId)); }
        }

        private DraggablePoint _potentialNode
        {
            get
            {
                // Starts at the origin; showPotentialNode moves it to the nearest candidate before
                // the layer is made visible.
                if (_potentialNode_ == null)
                    _potentialNode_ = new DraggablePoint
                    {
                        CenterUtm = new Point(0,0),
                        DisplayName = false,
                        PointName = POTENTIAL_NODE_NAME,
                        PointToolTip = "Click to insert vertex at this location",
                        DraggablePointType = DraggablePointTypes.Circle,
                        FillColor = Colors.Red,
                        PixelWidth = 10.5,
                        PixelHeight = 10.5
                    };
                return _potentialNode_;
            }
        }

        private ShapeText _pointAText
        {
            get
            {
                // Ids 2 and 3 tell the A and B labels apart, and Update moves each label to the
                // layer's PointA or PointB.
                return _pointAText_ ?? (_pointAText_ = new ShapeText(new Point(0, 0), "A", Colors.Black, size: 14)
                {
                    Id = 2,
                    Offset = 15,
                    OffsetAngle = 45,
                });
            }
        }

        private ShapeText _pointBText
        {
            get
            {
                return _pointBText_ ?? (_pointBText_ = new ShapeText(new Point(0, 0), "B", Colors.Black, size: 14)
                {
                    Id = 3,
                    Offset = 15,
                    OffsetAngle = 45,
                });
            }
        }

        private ShapePolyLine _polylineShape
        {
            get
            {
                // Starts with no points; Update copies the layer's vertices into it on every
                // redraw.
                return _polylineShape_ ?? (_polylineShape_ = new ShapePolyLine(new Point[0], Colors.Black, MeasurementThickness, DashStyles.Solid, PenLineCap.Flat));
            }
        }

        public ProfileEditor(MapControl mapper, ProfileData layer) : base(mapper, layer)
        {
            // Draws the map shapes at once, then refreshes the profile info only when
            // FindSurfacesUnder reports true.
            Update();

            if (layer.FindSurfacesUnder())
                layer.UpdateProfileInfo();
        }

        /// <summary>
        /// The pick-point cursor is shown while this editor is active.
        /// </summary>
        public override MappingCursorType CreateCursor
        {
            get { return MappingCursorType.PickPoint; }
        }

        /// <summary>
        /// Handles a press on any draggable point: a left click on the candidate inserts, a right
        /// click on a vertex deletes, and any other press on a vertex starts a drag.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            ProfileData data = Layer as ProfileData;
            string key = dragData.Key;

            // Ignores points from other layers, because every editor receives the map's drag
            // events.
            if (!key.StartsWith(data.MapperId) && !key.StartsWith(POTENTIAL_NODE_NAME))
                return;

            bool leftButtonPressed = Mouse.LeftButton == MouseButtonState.Pressed;
            bool rightButtonPressed = Mouse.RightButton == MouseButtonState.Pressed;

            // Any press on the candidate node returns here, so the candidate is never dragged;
            // only the left button inserts a vertex.
            if (dragData.Key == POTENTIAL_NODE_NAME)
            {
                if (leftButtonPressed)
                {
                    var data2 = new Tuple<LayerVariables, int, int, Point>(data, _potentialPointIndex, _potentialPointIndex + 1, _potentialPoint);
                    Commands.InsertVertex.Execute(data2, MapControl);
                }

                return;
            }

            // get index of point
            int index = _nodes.GetIndexByName(dragData.Key);
            // A right click deletes a vertex only while more than three exist, so the line keeps
            // at least three: with 4 points one is removed, with 3 nothing happens.
            if (rightButtonPressed)
            {
                // delete the node
                if (data.Points.Count > 3)
                {
                    var data2 = new Tuple<LayerVariables, int>(data, index);
                    Commands.DeleteVertex.Execute(data2, MapControl);
                }

                return;
            }

            // Starts the drag first, then stores the vertex's position as it was at press time in
            // DragUndoPoint.
            base.MapControl_DraggablePointMouseDown(sender, dragData);

            DragUndoPoint = data.Points[index];
        }

        /// <summary>
        /// Called during a drag; it moves the vertex with the last argument true, while the
        /// mouse-up handler makes the final move with false.
        /// </summary>
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            ProfileData data = Layer as ProfileData;
            string key = dragData.Key;

            if (!key.StartsWith(data.MapperId) && !key.StartsWith(POTENTIAL_NODE_NAME))
                return;

            int index = _nodes.GetIndexByName(dragData.Key);
            Point location = dragData.Value;
            MoveVertex(index, location.X, location.Y, true);
        }

        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string,Point> dragData)
        {
            ProfileData data = Layer as ProfileData;
            string key = dragData.Key;

            if (!key.StartsWith(data.MapperId) && !key.StartsWith(POTENTIAL_NODE_NAME))
                return;

            // Calls the base handler before the final MoveVertex.
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);

            int index = _nodes.GetIndexByName(dragData.Key);
            Point location = dragData.Value;
            MoveVertex(index, location.X, location.Y, false);
        }

        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
            // Each mouse move repositions or hides the candidate node.
            showPotentialNode(e.location_Real);
        }

        /// <summary>
        /// Syncs the map shapes with the layer's points; the candidate node is hidden first and
        /// appears again on the next mouse move.
        /// </summary>
        public override void Update()
        {
            var data = Layer as ProfileData;

            ShowPotentialNode(false);

            // Nodes are rebuilt only when the vertex count changes, for example after an insert or
            // a delete; otherwise the existing nodes are just moved.
            if (_nodes.Count != data.Points.Count)
            {
                MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
                createNodes(data.Points.Count, data.PointDIndex);
            }

            for (int i = 0; i < data.Points.Count; i++)
                _nodes[i].CenterUtm = data.Points[i];

            _pointAText.Location = data.PointA;
            _pointBText.Location = data.PointB;

            _polylineShape.Points = data.Points.ToArray();

            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_nodes.GetList()),
                true, true, 1.0);

            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, new List<IShape>() { _polylineShape, _pointAText, _pointBText });

            // Applies the z-order again after the layers are updated, so the nodes stay above the
            // line.
            SetZIndex(ZIndex);
        }

        /// <summary>
        /// Shapes go at zIndex and nodes at zIndex + 1, so vertices draw on top of the polyline and
        /// labels.
        /// </summary>
        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 1);
        }

        /// <summary>
        /// Builds one node per vertex: the vertex at pointDIndex is a gray 12 px square and the
        /// rest are white 14 px circles. With 5 nodes and pointDIndex 2 the result is circle,
        /// circle, square, circle, circle; an index outside the range gives all circles.
        /// </summary>
        private void createNodes(int nodes, int pointDIndex)
        {
            _nodes.Clear();
            for (int i=0; i<nodes; i++)
            {
                if (i == pointDIndex)
                {
                    _nodes.Add(DraggablePointTypes.Square, Colors.Gray, 12);
                }
                else
                {
                    _nodes.Add(DraggablePointTypes.Circle, Colors.White, 14);
                }
            }
        }

        /// <summary>
        /// Removes all three map layers; because _nodes is emptied, the next Update finds a count
        /// mismatch whenever the layer has points and rebuilds the nodes.
        /// </summary>
        public override void Clear()
        {
            _nodes.Clear();

            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteDraggablePointsLayers(POTENTIAL_NODE_LAYER_NAME);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
        }

        protected override void OnLayerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);

            switch (args.PropertyName)
            {
                // A change to the points changes both the map geometry and the sampled profile, so
                // both are refreshed.
                case "Points":

                    Update();
                    UpdateProfile();

                    break;

                // These settings change only the sampling or the chart, so the map shapes are left
                // as they are.
                case "Layer1":
                case "Layer2":
                case "ProfileSampleDistance":
                case "ProfileSampleKernelSize":
                case "UseTwoLayers":
                case "UseSecondaryAxis":
                case "WeightingMethod":
                case "SavitzkyGolayFilter":

                    UpdateProfile();

                    break;
            }
        }

        /// <summary>
        /// Opens the chart window on the layer's data and draws the profile at once, so the window
        /// never starts empty.
        /// </summary>
        public override Window CreateControlWindow()
        {
            _controlWindow = new WindowProfile
            {
                Data = Layer as ProfileData,
                Owner = ParentWindow
            };

            UpdateProfile();

            return _controlWindow;
        }

        /// <summary>
        /// Samples the layers, then rebuilds only the chart on the selected tab: index 0 shows
        /// absolute values and any other index shows slopes.
        /// </summary>
        public void UpdateProfile()
        {
            if (_controlWindow == null)
                return;

            var data = _controlWindow.Data;
            if (data.Layer1 == null)
                return;

            // Clears the caches so that a second layer that is no longer in use leaves null
            // behind, and ExportToCsv then leaves out its columns.
            _distancesAndValues1 = null;
            _distancesAndSlopes1 = null;
            _distancesAndValues2 = null;
            _distancesAndSlopes2 = null;

            double maxValue, minValue, maxValue2, minValue2;
            double minDistance = 0;
            double maxDistance = data.DistanceAB;
            // Slope limits start at sentinels; GetDistancesAndSlopes replaces them through its out
            // parameters.
            double minSlope1 = double.MaxValue, maxSlope1 = double.MinValue, minSlope2 = double.MaxValue, maxSlope2 = double.MinValue;
            // Two-layer mode needs both the setting and a second layer; if Layer2 is null, only
            // Layer1 is plotted.
            bool useTwoLayers = (data.UseTwoLayers && data.Layer2 != null);

            if (useTwoLayers)
            {
                // Each iteration runs one sampling job and writes its own field or local;
                // Parallel.For returns only after all iterations finish, so every result is ready
                // below.
                Parallel.For(0, 4, (i) =>
                {
                    switch (i)
                    {
                        case 0: // Layer 1 values
                            _distancesAndValues1 = data.GetDistancesAndValues(data.Layer1);
                            break;
                        case 1: // Layer 1 slopes
                            _distancesAndSlopes1 = data.GetDistancesAndSlopes(data.Layer1, out minSlope1, out maxSlope1);
                            break;
                        case 2: // Layer 2 values
                            _distancesAndValues2 = data.GetDistancesAndValues(data.Layer2);
                            break;
                        case 3: // Layer 2 slopes
                            _distancesAndSlopes2 = data.GetDistancesAndSlopes(data.Layer2, out minSlope2, out maxSlope2);
                            break;
                    }
                });
            }
            else
            {
                Parallel.For(0, 2, (i) =>
                {
                    switch (i)
                    {
                        case 0: // Layer 1 values
                            _distancesAndValues1 = data.GetDistancesAndValues(data.Layer1);
                            break;
                        case 1: // Layer 1 slopes
                            _distancesAndSlopes1 = data.GetDistancesAndSlopes(data.Layer1, out minSlope1, out maxSlope1);
                            break;
                    }
                });
            }

            // Sampling runs whichever tab is selected, so the export caches stay current even
            // though only one chart is redrawn.
            if (_controlWindow.tabControlCharts.SelectedIndex == 0)
            {
                PlotModel plotModel = data.PlotModelAbsolute;

                if (useTwoLayers)
                {
                    if (data.UseSecondaryAxis)
                    {
                        // A locked axis keeps its current range, which is converted back to meters
                        // because the bounds below go through Meters2ChosenLengthUnits again; an
                        // unlocked axis uses the grid statistics.
                        maxValue = data.LockAbsoluteYAxis ? Units.ChosenLengthUnits2Meters((plotModel.Axes[1] as LinearAxis).ActualMaximum) : data.Layer1.GridLayer.Stats.Maximum;
                        minValue = data.LockAbsoluteYAxis ? Units.ChosenLengthUnits2Meters((plotModel.Axes[1] as LinearAxis).ActualMinimum) : data.Layer1.GridLayer.Stats.Minimum;
                        maxValue2 = data.LockAbsoluteY2Axis ? Units.ChosenLengthUnits2Meters((plotModel.Axes[2] as LinearAxis).ActualMaximum) : data.Layer2.GridLayer.Stats.Maximum;
                        minValue2 = data.LockAbsoluteY2Axis ? Units.ChosenLengthUnits2Meters((plotModel.Axes[2] as LinearAxis).ActualMinimum) : data.Layer2.GridLayer.Stats.Minimum;
                    }
                    else
                    {
                        // On a shared axis the range covers both layers: if layer 1 spans 10..50
                        // and layer 2 spans 30..80, the axis spans 10..80.
                        maxValue = data.LockAbsoluteYAxis ? Units.ChosenLengthUnits2Meters((plotModel.Axes[1] as LinearAxis).ActualMaximum) : Math.Max(data.Layer1.GridLayer.Stats.Maximum, data.Layer2.GridLayer.Stats.Maximum);
                        minValue = data.LockAbsoluteYAxis ? Units.ChosenLengthUnits2Meters((plotModel.Axes[1] as LinearAxis).ActualMinimum) : Math.Min(data.Layer1.GridLayer.Stats.Minimum, data.Layer2.GridLayer.Stats.Minimum);
                        maxValue2 = maxValue;
                        minValue2 = minValue;
                    }
                }
                else
                {
                    maxValue = data.LockAbsoluteYAxis ? Units.ChosenLengthUnits2Meters((plotModel.Axes[1] as LinearAxis).ActualMaximum) : data.Layer1.GridLayer.Stats.Maximum;
                    minValue = data.LockAbsoluteYAxis ? Units.ChosenLengthUnits2Meters((plotModel.Axes[1] as LinearAxis).ActualMinimum) : data.Layer1.GridLayer.Stats.Minimum;
                    maxValue2 = maxValue;
                    minValue2 = minValue;
                }

                // Clear
                plotModel.Series.Clear();

                // Bottom Axis
                var xAxis = plotModel.Axes[0] as LinearAxis;
                // Axes[0] is distance, Axes[1] the main value axis and Axes[2] the secondary axis;
                // Reset drops any user zoom before the new limits are set.
                xAxis.Reset();
                xAxis.Minimum = Units.Meters2ChosenLengthUnits(minDistance);
                xAxis.Maximum = Units.Meters2ChosenLengthUnits(maxDistance);

                // Principal Axis
                LinearAxis yAxis = plotModel.Axes[1] as LinearAxis;
                yAxis.Reset();
                yAxis.Minimum = Units.Meters2ChosenLengthUnits(minValue);
                yAxis.Maximum = Units.Meters2ChosenLengthUnits(maxValue);

                // Use Secondary Axis
                LinearAxis yAxis2 = plotModel.Axes[2] as LinearAxis;
                // The secondary axis's visibility follows the setting even when only one layer is
                // plotted.
                yAxis2.IsAxisVisible = data.UseSecondaryAxis;

                // Line 1 series    
                var lineSeries1 = new LineSeries()
                {
                    Color = OxyColors.Blue,
                    TrackerFormatString = "{0}\n{1}: {2:0.##}\n{3}: {4:0.###}"
                };
                lineSeries1.YAxisKey = yAxis.Key;
                // True converts the sampled values to the chosen length unit, the same unit as the
                // axis limits.
                getOxyPlotSeries(_distancesAndValues1, lineSeries1, true);
                plotModel.Series.Add(lineSeries1);

                if (useTwoLayers)
                {
                    // Line 2 series
                    var lineSeries2 = new LineSeries()
                    {
                        Color = OxyColors.Green,
                        TrackerFormatString = "{0}\n{1}: {2:0.##}\n{3}: {4:0.###}"
                    };
                    getOxyPlotSeries(_distancesAndValues2, lineSeries2, true);
                    if (data.UseSecondaryAxis)
                    {
                        // The secondary axis gets new limits only when the second series is drawn
                        // against it.
                        yAxis2.Reset();
                        yAxis2.Minimum = Units.Meters2ChosenLengthUnits(minValue2);
                        yAxis2.Maximum = Units.Meters2ChosenLengthUnits(maxValue2);
                        lineSeries2.YAxisKey = yAxis2.Key;
                    }
                    else
                    {
                        lineSeries2.YAxisKey = yAxis.Key;
                    }
                    plotModel.Series.Add(lineSeries2);
                }

                _controlWindow.chartAbsolute.InvalidatePlot(false);
            }
            else
            {
                // Slope limits come from the sampling out parameters; with a shared axis they are
                // merged the same way as the values.
                if (useTwoLayers)
                {
                    if (data.UseSecondaryAxis)
                    {
                        maxValue = maxSlope1;
                        minValue = minSlope1;
                        maxValue2 = maxSlope2;
                        minValue2 = minSlope2;
                    }
                    else
                    {
                        maxValue = Math.Max(maxSlope1, maxSlope2);
                        minValue = Math.Min(minSlope1, minSlope2);
                        maxValue2 = maxValue;
                        minValue2 = minValue;
                    }
                }
                else
                {
                    _distancesAndSlopes2 = null;
                    maxValue = maxSlope1;
                    minValue = minSlope1;
                    maxValue2 = maxValue;
                    minValue2 = minValue;
                }

                PlotModel plotModel = data.PlotModelSlope;

                // Clear
                plotModel.Series.Clear();

                // Bottom Axis
                var xAxis = plotModel.Axes[0] as LinearAxis;
                xAxis.Reset();
                xAxis.Minimum = Units.Meters2ChosenLengthUnits(minDistance);
                xAxis.Maximum = Units.Meters2ChosenLengthUnits(maxDistance);

                // Principal Axis
                LinearAxis yAxis = plotModel.Axes[1] as LinearAxis;
                yAxis.Reset();
                // Slope limits are set as sampled, without unit conversion, because slopes are not
                // lengths.
                yAxis.Minimum = minValue;
                yAxis.Maximum = maxValue;

                // Use Secondary Axis
                LinearAxis yAxis2 = plotModel.Axes[2] as LinearAxis;
                yAxis2.IsAxisVisible = data.UseSecondaryAxis;

                // Line 1 series   
                var lineSeries1 = new LineSeries()
                {
                    Color = OxyColors.Blue,
                    TrackerFormatString = "{0}\n{1}: {2:0.##}\n{3}: {4:0.###}"
                };
                lineSeries1.YAxisKey = yAxis.Key;
                // False leaves the slope values unconverted, while distances along the line are
                // still converted.
                getOxyPlotSeries(_distancesAndSlopes1, lineSeries1, false);
                plotModel.Series.Add(lineSeries1);

                if (useTwoLayers)
                {
                    // Line 2 series                   
                    var lineSeries2 = new LineSeries()
                    {
                        Color = OxyColors.Green,
                        TrackerFormatString = "{0}\n{1}: {2:0.##}\n{3}: {4:0.###}"
                    };
                    getOxyPlotSeries(_distancesAndSlopes2, lineSeries2, false);

                    if (data.UseSecondaryAxis)
                    {
                        yAxis2.Reset();
                        yAxis2.Minimum = minValue2;
                        yAxis2.Maximum = maxValue2;
                        lineSeries2.YAxisKey = yAxis2.Key;
                    }
                    else
                    {
                        lineSeries2.YAxisKey = yAxis.Key;
                    }
                    plotModel.Series.Add(lineSeries2);
                }

                _controlWindow.chartSlope.InvalidatePlot(false);
            }
        }

        /// <summary>
        /// Copies samples into the series, skipping samples with no value, so the line joins the
        /// nearest valued neighbours. Distance is always converted to the chosen length unit; the
        /// value is converted only when valueIsDistance is true.
        /// </summary>
        private void getOxyPlotSeries(IEnumerable<PointData> points, LineSeries series, bool valueIsDistance)
        {
            series.Points.Clear();
            foreach (var point in points)
            {
                if (!point.Value.HasValue)
                    continue;

                double? value = point.Value;
                if (valueIsDistance)
                    value = Units.Meters2ChosenLengthUnits(value.Value);

                series.Points.Add(new DataPoint(Units.Meters2ChosenLengthUnits(point.Distance), value.Value));
            }
        }

        /// <summary>
        /// Writes the cached samples as CSV and returns false when Layer1 is missing or
        /// UpdateProfile has left no samples for it.
        /// </summary>
        public bool ExportToCsv(string filename)
        {
            var data = Layer as ProfileData;
            if (data.Layer1 == null || _distancesAndValues1 == null || _distancesAndValues1.Count == 0)
                return false;

            // Second-layer columns appear only when that layer and its cached samples both exist.
            bool haveSecondLayer = (data.Layer2 != null && _distancesAndValues2 != null && _distancesAndValues2.Count > 0);

            // Commas in layer names become spaces so that a name cannot add extra columns; empty
            // names fall back to Layer1 or Layer2.
            string layer1Name = string.IsNullOrEmpty(data.Layer1.DisplayName) ? "Layer1" : data.Layer1.DisplayName.Replace(',', ' ');
            string layer2Name = null;
            if (haveSecondLayer)
                layer2Name = string.IsNullOrEmpty(data.Layer2.DisplayName) ? "Layer2" : data.Layer2.DisplayName.Replace(',', ' ');

            string unit = Units.CurrentLengthUnitAbbreviation();

            StringBuilder csv = new StringBuilder();
            csv.Append($"Longitude,Latitude,Distance from start ({unit}),{layer1Name} ({unit}),{layer1Name} Slope (%)");

            if (haveSecondLayer)
                csv.Append($",{layer2Name},{layer2Name} Slope");

            csv.AppendLine();

            for (int i = 0; i < _distancesAndValues1.Count; i++)
            {
                var pointValues1 = _distancesAndValues1[i];
                var pointSlope1 = _distancesAndSlopes1[i];

                // compute coordinates
                Point coords = CoordsConvert.ConvertUtmToLl(new Point(pointValues1.X, pointValues1.Y), data.Layer1.GridLayer.UtmZone.ToString() + data.Layer1.GridLayer.UtmNS);
                double distance = Units.Meters2ChosenLengthUnits(pointValues1.Distance);

                string value1 = "";
                string slope1 = "";
                string value2 = "";
                string slope2 = "";

                // A sample without a value gets empty value and slope fields, which keeps the
                // columns aligned.
                if (pointValues1.Value != null)
                {
                    value1 = Units.Meters2ChosenLengthUnits(pointValues1.Value.Value).ToString(CultureInfo.InvariantCulture);
                    slope1 = pointSlope1.Value?.ToString(CultureInfo.InvariantCulture) ?? "";
                }

                // Numbers use the invariant culture, so the decimal separator is always a period
                // and never collides with the comma delimiter.
                csv.Append(coords.X.ToString(CultureInfo.InvariantCulture));
                csv.Append(",");
                csv.Append(coords.Y.ToString(CultureInfo.InvariantCulture));
                csv.Append(",");
                csv.Append(distance.ToString(CultureInfo.InvariantCulture));
                csv.Append(",");
                csv.Append(value1);
                csv.Append(",");
                csv.Append(slope1);

                if (haveSecondLayer)
                {
                    // Reads the second layer's lists at the same index i as layer 1.
                    var pointValues2 = _distancesAndValues2[i];
                    var pointSlope2 = _distancesAndSlopes2[i];
                    if (pointValues2.Value != null)
                    {
                        value2 = Units.Meters2ChosenLengthUnits(pointValues2.Value.Value).ToString(CultureInfo.InvariantCulture);
                        slope2 = pointSlope2.Value?.ToString(CultureInfo.InvariantCulture) ?? "";
                    }

                    csv.Append(",");
                    csv.Append(value2);
                    csv.Append(",");
                    csv.Append(slope2);
                }

                csv.AppendLine();
            }

            // Writes the whole file at once, replacing any existing file with that name.
            System.IO.File.WriteAllText(filename, csv.ToString());

            return true;
        }

        /// <summary>
        /// Finds the candidate point nearest the cursor and shows the red node only within
        /// POTENTIAL_NODE_VISIBILITY_DISTANCE. The index is reset to -1 first, so a later click
        /// uses a stale candidate only if it was close enough on the last move.
        /// </summary>
        private void showPotentialNode(Point geoPosition, bool show = true)
        {
            if (!show)
            {
                ShowPotentialNode(false);
                return;
            }

            ProfileData data = Layer as ProfileData;
            int closestPoint = GetClosestPoint(geoPosition, data.PotentialPoints, out double distance);
            _potentialPointIndex = -1;

            if (distance <= POTENTIAL_NODE_VISIBILITY_DISTANCE)
            {
                Point potential = data.PotentialPoints[closestPoint];
                _potentialNode.CenterUtm = potential;

                // The layer is redrawn at the new location before it is made visible, so the node
                // never shows at its old spot.
                MapControl.UpdateDraggablePointsLayer(POTENTIAL_NODE_LAYER_NAME, new List<DraggablePoint>() {_potentialNode},
                    true, false, 1.0);

                _potentialPoint = potential;
                _potentialPointIndex = closestPoint;
                ShowPotentialNode(true);
            }
            else
            {
                ShowPotentialNode(false);
            }
        }

        /// <summary>
        /// Hides or shows the candidate by setting its layer's opacity, so the layer and its node
        /// stay in place between moves.
        /// </summary>
        public void ShowPotentialNode(bool show)
        {
            MapControl.SetLayerOpacity(POTENTIAL_NODE_LAYER_NAME, show ? 1 : 0);
        }
    }
}
