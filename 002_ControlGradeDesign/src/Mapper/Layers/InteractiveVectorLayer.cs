/*
 * Draws a keyed set of vector shapes as WPF Path elements on a Canvas. Each shape's real-world
 * coordinates are turned into pixels by a CoordConverter built from the view rectangle, the canvas
 * size and UpHeading. Shapes live in a dictionary keyed by shape Id, whose bool marks an entry as
 * needing a redraw; updateShapesLayout rebuilds the Path of each marked entry (or of every entry)
 * in its old Children slot, removes Paths and labels whose Id is gone, then clears the marks.
 * Nothing is drawn until the ViewCoordinatesReal setter has created a converter, so the view
 * rectangle and heading must be given before or with the shapes. Each Path carries its shape Id in
 * Tag, which the mouse handlers use to find the shape, raise ShapeMouseDown or ShapeMouseUp and
 * widen strokes on hover; optional labels are TextBlocks tagged with the same Id as a string.
 */
using CommonLib.HelperCode;
using Mapper.HelperCode;
using MapperToolbar;
using Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mapper.Layers
{
    /// <summary>
    /// A Canvas layer whose children are the Paths built from Shapes plus optional label
    /// TextBlocks; Paths maps each shape Id to its current Path so a redraw can replace it in
    /// place.
    /// </summary>
    public class InteractiveVectorLayer : Canvas, IMapperLayer
    {
        #region variables

        /// <summary>
        /// Raised from a Path's MouseDown for any shape found through the Path's Tag Id; the args
        /// carry the shape and the original button event.
        /// </summary>
        public  delegate void ShapeMouseDownEventHandler(object sender, OnShapeMouseButtonEventArgs e);
        public  event ShapeMouseDownEventHandler ShapeMouseDown;

        /// <summary>
        /// Raised from a Path's MouseUp, but only when the found shape's runtime type name is
        /// exactly that of ShapePolyLineWithHoles or ShapeCircle.
        /// </summary>
        public  delegate void ShapeMouseUpEventHandler(object sender, ShapeMouseEventArgs e);
        public  event ShapeMouseUpEventHandler ShapeMouseUp;

        /// <summary>
        /// Maps real coordinates to pixels. It stays null until ViewCoordinatesReal is first set to
        /// a new rectangle or with a changed UpHeading, and while it is null updateShapesLayout
        /// draws nothing.
        /// </summary>
        Mapper.HelperCode.CoordConverter _coordConverter;
        /// <summary>
        /// Label background: white with alpha 100 of 255, so map content shows through; frozen once
        /// so every label can share the same instance unchanged.
        /// </summary>
        readonly System.Windows.Media.SolidColorBrush _labelBackGroundBrush;

        /// <summary>
        /// Starts as Rect.Empty, so assigning Rect.Empty while UpHeading is still 0 creates no
        /// converter.
        /// </summary>
        System.Windows.Rect _viewCoordinatesReal=System.Windows.Rect.Empty;
        /// <summary>
        /// The UpHeading the current converter was built with, compared in the ViewCoordinatesReal
        /// setter to notice a heading change.
        /// </summary>
        double _converterUpHeading;
        /// <summary>
        /// May be null; then hover highlighting is always on.
        /// </summary>
        readonly MapControl _mapControl;
        /// <summary>
        /// Key is the shape Id; the bool is a dirty flag, true meaning the shape's Path must be
        /// rebuilt on the next layout pass, which sets it back to false.
        /// </summary>
        Dictionary<int, KeyValuePair<bool, IShape>> _shapes;
        #endregion

        #region constructors

        /// <summary>
        /// The converter is not built here because neither the canvas size nor the view rectangle
        /// is known yet.
        /// </summary>
        public InteractiveVectorLayer(string name, MapControl mapControl)
        {
            _mapControl = mapControl;
            LayerName = name;
            // Resizing matters because the converter's pixel rectangle is the canvas's actual
            // size.
            SizeChanged += new SizeChangedEventHandler(selectionLayer_SizeChanged);
            _labelBackGroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(100, 255, 255, 255));
            // Freezing makes the brush unchangeable, so sharing one instance among all labels is
            // fine.
            _labelBackGroundBrush.Freeze();
        }
        #endregion

        #region methodes


        /// <summary>
        /// Rebuilds the converter for the new ActualWidth and ActualHeight and redraws every shape,
        /// since all pixel positions depend on the canvas size. Only an existing converter is
        /// replaced, so a resize before the first view rectangle draws nothing.
        /// </summary>
        private void selectionLayer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_coordConverter != null)
                _coordConverter = new Mapper.HelperCode.CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
            updateShapesLayout(true);
        }

        private void path_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The Tag was set to the shape Id in getNewPath.
            Path p = (Path)sender;
            int id = (int)(p.Tag);
            // When no entry has this Id, FirstOrDefault yields a default pair whose inner Value is
            // null, so no event is raised.
            var shape = Shapes.Where(s => s.Key == id).FirstOrDefault().Value.Value;
            if (shape != null)
            {
                ShapeMouseDown?.Invoke(this, new OnShapeMouseButtonEventArgs { Shape = shape,MouseButtonEventArgs = e });
            }
        }

        private void path_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Path p = (Path)sender;
            int id = (int)(p.Tag);
            // Same lookup as in path_MouseDown.
            var shape = Shapes.Where(s => s.Key == id).FirstOrDefault().Value.Value;
            if (shape != null)
            {
                // The full type name is compared as a string, so an instance of a subclass of
                // these two types matches neither case and raises nothing.
                switch (shape.GetType().ToString())
                {
                    case "Shapes.ShapePolyLineWithHoles":
                        var polyWithHole = (ShapePolyLineWithHoles)shape;

                        ShapeMouseUp?.Invoke(this, new ShapeMouseEventArgs() { Shape = polyWithHole, MouseEventArgs = e });
                       
                        break;
                    case "Shapes.ShapeCircle":
                        var circle = (ShapeCircle)shape;

                        ShapeMouseUp?.Invoke(this, new ShapeMouseEventArgs() { Shape = circle, MouseEventArgs = e });
                       
                        break;


                }
            }
        }
        /// <summary>
        /// Undoes the widening from path_MouseEnter by restoring the polyline's own LineWidth;
        /// circles are looked up but left unchanged.
        /// </summary>
        private void path_MouseLeave(object sender, MouseEventArgs e)
        {
            // Hover feedback is skipped when the map control turns it off; with no map control it
            // stays on.
            if (_mapControl != null && !_mapControl.IndicateVectorLayerMouseover)
            {
                return;
            }
            Path p = (Path)sender;
            int id = (int)(p.Tag);
            var shape = Shapes.Where(s => s.Key == id).FirstOrDefault().Value.Value;
            if (shape != null)
            {
                switch (shape.GetType().ToString())
                {
                    case "Shapes.ShapePolyLineWithHoles":
                        var polyWithHole = (ShapePolyLineWithHoles)shape;
                        p.StrokeThickness = polyWithHole.LineWidth;
                        break;
                    case "Shapes.ShapeCircle":
                        var circle = (ShapeCircle)shape;

                        break;
                }
            }
        }
        /// <summary>
        /// Widens a polyline's stroke while the pointer is over it.
        /// </summary>
        private void path_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_mapControl != null && !_mapControl.IndicateVectorLayerMouseover)
            {
                return;
            }
            Path p = (Path)sender;
            int id = (int)(p.Tag);
            var shape = Shapes.Where(s => s.Key == id).FirstOrDefault().Value.Value;
            if (shape != null)
            {
                switch (shape.GetType().ToString())
                {
                    case "Shapes.ShapePolyLineWithHoles":
                        var polyWithHole = (ShapePolyLineWithHoles)shape;
                        // Doubles the width, or uses 4 when LineWidth is 0 or less. Example: width
                        // 1.5 becomes 3 on enter and 1.5 again on leave; width 0 becomes 4 on
                        // enter and 0 on leave.
                        p.StrokeThickness = polyWithHole.LineWidth > 0 ? (polyWithHole.LineWidth * 2) : 4;
                        break;
                    case "Shapes.ShapeCircle":
                        var circle = (ShapeCircle)shape;

                        break;
                }
            }
        }
        /// <summary>
        /// Combined bounding box of all shapes in real coordinates, using the Union extension over
        /// their boxes.
        /// </summary>
        public System.Windows.Rect Envelope
        {
            get
            {
                // Rect.Empty when there is no dictionary or it holds no shape.
                if (Shapes == null || !Shapes.Any())
                {
                    return Rect.Empty;
                }
                return Shapes.Select(s => s.Value.Value.BoundingBox).Union();
            }
        }

        /// <summary>
        /// Id to the Path currently drawn for that shape; created on the first layout pass that has
        /// a converter, and kept in step with Shapes there.
        /// </summary>
        public Dictionary<int, Path> Paths { get; set; }
        public string LayerName { get; set; }


        /// <summary>
        /// Must be set before ViewCoordinatesReal for a heading change to take effect, because only
        /// the ViewCoordinatesReal setter compares it with the converter's heading.
        /// </summary>
        public double UpHeading { get; set; }
        /// <summary>
        /// Setting this does not redraw by itself; a layout pass must follow, as in Update and Add.
        /// </summary>
        public System.Windows.Rect ViewCoordinatesReal {
            get
            {
                return _viewCoordinatesReal;
            }
            set
            {
                // The converter is rebuilt when the rectangle or UpHeading changes; a new canvas
                // size rebuilds it on SizeChanged.
                if (_viewCoordinatesReal!=value || _converterUpHeading != UpHeading)
                {
                    _viewCoordinatesReal = value;
                    _converterUpHeading = UpHeading;
                    _coordConverter = new Mapper.HelperCode.CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
                }

            }
        }


        /// <summary>
        /// Assigning a different dictionary instance redraws every shape and drops Paths whose Id
        /// is not in it. Assigning the same instance does nothing, so changes made inside the
        /// dictionary need a separate layout call, such as the one at the end of Add.
        /// </summary>
        public Dictionary<int, KeyValuePair<bool,IShape>> Shapes
        {
            get
            {
                return _shapes;
            }
            set
            {
                if (_shapes!=value)
                {
                    _shapes = value;
                    updateShapesLayout(true);
                }
            }
        }


        /// <summary>
        /// Replaces all shapes with a new dictionary in which every entry is marked dirty, and the
        /// setter then redraws them all. Two shapes with the same Id make Dictionary.Add throw.
        /// </summary>
        public void SetShapes(IEnumerable<IShape> shapes)
        {
            var newShapes = new Dictionary<int, KeyValuePair<bool, IShape>>();
            foreach (var shape in shapes)
            {
                newShapes.Add(shape.Id, new KeyValuePair<bool, IShape>(true, shape));
            }
            Shapes = newShapes;
        }

        /// <summary>
        /// Merges shapes into the existing dictionary: a new Id is added, an existing Id is
        /// replaced, and both are marked dirty, so the final layout pass rebuilds only these shapes
        /// plus any still flagged. The view rectangle is set first so that a converter exists
        /// before drawing.
        /// </summary>
        public void Add(Rect viewCoordinatesReal, IEnumerable<IShape> shapes)
        {
            ViewCoordinatesReal = viewCoordinatesReal;
            // With no dictionary yet, the setter's full redraw runs on an empty set; the real
            // drawing happens in the call at the end.
            if (Shapes == null)
            {
                Shapes = new Dictionary<int, KeyValuePair<bool, IShape>>();
            }
            foreach (var shape in shapes)
            {
                if (!Shapes.ContainsKey(shape.Id))
                {
                    Shapes.Add(shape.Id, new KeyValuePair<bool, IShape>(true, shape));
                }
                else
                {
                    // The key stays the same, so the old Path is later swapped out at its existing
                    // Children index.
                    Shapes[shape.Id]= new KeyValuePair<bool, IShape>(true, shape);
                }

            }
            // False, so shapes already drawn and not re-added here keep their current Paths.
            updateShapesLayout(false);
        }

        /// <summary>
        /// UpHeading is assigned before ViewCoordinatesReal so the setter sees the new heading and
        /// rebuilds the converter; then every shape is redrawn.
        /// </summary>
        public void Update(System.Windows.Rect viewCoordinatesReal, double upHeading)
        {

            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            updateShapesLayout(true);
        }
        /// <summary>
        /// Same order as the other overload; SetShapes then redraws all shapes through the Shapes
        /// setter.
        /// </summary>
        public void Update(System.Windows.Rect viewCoordinatesReal, IEnumerable<IShape> shapes, double upHeading)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            SetShapes(shapes);
        }

        /// <summary>
        /// Rebuilds the tooltip of a shape that is already drawn, leaving its geometry alone; does
        /// nothing if no Path exists for the Id.
        /// </summary>
        public void UpdateShapeTooltip(IShape shape)
        {
            if (!Paths.TryGetValue(shape.Id, out Path path))
            {
                return;
            }

            updateTooltip(path, shape);
        }

        /// <summary>
        /// Adds an open, unfilled figure that starts at the first point and runs through the rest.
        /// An empty point list adds nothing, and a single point adds a figure with no segments.
        /// </summary>
        private void addPolyLine(StreamGeometryContext sgc, IEnumerable<Point> coordinates)
        {
            sgc.ThrowIfArgNull(nameof(sgc));
            coordinates.ThrowIfArgNull(nameof(coordinates));

            if (!coordinates.Any())
            {
                return;
            }
            sgc.BeginFigure(coordinates.First(), false, false);
            sgc.PolyLineTo(coordinates.Skip(1).ToArray(), true, true);
        }
        /// <summary>
        /// Like addPolyLine, but the figure is closed back to its first point, so the outline needs
        /// no repeated closing point; filled decides whether the enclosed area is painted.
        /// </summary>
        private void addRing(StreamGeometryContext sgc, IEnumerable<Point> coordinates, bool filled )
        {
            sgc.ThrowIfArgNull(nameof(sgc));
            coordinates.ThrowIfArgNull(nameof(coordinates));

            if (!coordinates.Any())
            {
                return;
            }
            sgc.BeginFigure(coordinates.First(), filled, true);
            sgc.PolyLineTo(coordinates.Skip(1).ToArray(), true, true);
        }

        /// <summary>
        /// Rebuilds Paths for dirty shapes, or for all shapes when allShapesDirty is true. The
        /// steps run in this order: drop Paths and labels of Ids no longer in Shapes, build each
        /// needed Path in pixel coordinates, replace or append it in Children, then clear the dirty
        /// flags. Returns without any change when the converter or the dictionary is missing.
        /// </summary>
        private void updateShapesLayout( bool allShapesDirty = false)
        {
            if (_coordConverter == null || Shapes == null)
            {
                return;
            }
            if (Paths!=null)
            {
                // Ids are collected first because removing from Paths while enumerating its Keys
                // would throw.
                var removeKeys = new List<int>();
                foreach (int id in Paths.Keys)
                {
                    if (!Shapes.ContainsKey(id))
                    {
                        Children.Remove(Paths[id]);
                        // The label uses the same Id as a string, so it is removed together with
                        // the Path.
                        removeTextBlock($"{id}");
                        removeKeys.Add(id);
                    }
                }
                if (removeKeys.Count > 0)
                {
                    foreach (var id in removeKeys)
                    {
                        Paths.Remove(id);
                    }
                }
                
            }
            
            if (Paths==null)
            {
                // The current shape count serves only as the starting capacity.
                Paths = new Dictionary<int, Path>(Shapes.Count);
            }
            int pathCount = 0;
            var shapesToUpdate = new List<int>();
            // The loop enumerates Values, so the flags cannot be written here; the Ids go into
            // shapesToUpdate and are reset after the loop.
            foreach (var shape in Shapes.Values)
            {
                
                // shape.Key is the dirty flag and shape.Value is the shape.
                if (allShapesDirty || shape.Key)
                {
                    var s = shape.Value;
                    // Type patterns are tested from top to bottom and the first match wins, so a
                    // shape whose type derives from one listed later is drawn by the earlier case.
                    // A shape matching no case gets no Path but is still marked clean below.
                    switch (s)
                    {
                        case ShapePolyLineWithHoles _:
                            var shapePolyLineWithHoles = (ShapePolyLineWithHoles)s;

                            if (s.DisplayLabel)
                            {
                                // The label sits at the first point of the first part, so that
                                // part must exist and hold a point or the indexing throws.
                                updateTextBlock($"{s.Id}", s.ShapeName, _coordConverter.RealToPixel_Point(((ShapePolyLineWithHoles)s).PolyParts[0][0]));
                            }
                            else
                            {
                                removeTextBlock($"{s.Id}");
                            }
                            var geometry = new StreamGeometry();

                            using (StreamGeometryContext sgc = geometry.Open())
                            {
                                // Part 0 is the outer ring.
                                var points = _coordConverter.LineToScreenPoints(shapePolyLineWithHoles.PolyParts[0].ToList());
                                addRing(sgc, points, true);
                            }

                            var holes = new StreamGeometry();

                            // Parts from index 1 on are holes, and all of them are written into
                            // one geometry.
                            if (shapePolyLineWithHoles.PolyParts.Count > 1)
                            {
                                using (StreamGeometryContext sgc = holes.Open())
                                {
                                    for (var i = 1; i < shapePolyLineWithHoles.PolyParts.Count; i++)
                                    {
                                        var points = _coordConverter.LineToScreenPoints(shapePolyLineWithHoles.PolyParts[i].ToList());
                                        addRing(sgc, points, true);
                                    }
                                }
                            }




                            // Exclude subtracts the holes from the outer ring, so fill and hit
                            // testing leave the holes open. With a single part the holes geometry
                            // is empty and the outer ring is used unchanged.
                            CombinedGeometry geometryWithHoles = new CombinedGeometry(GeometryCombineMode.Exclude, geometry, holes);
                            // The stroke is LineColor wrapped in a brush; the fill is the shape's
                            // Fill.
                            var pathWithHoles = getNewPath(shapePolyLineWithHoles, new SolidColorBrush(shapePolyLineWithHoles.LineColor), shapePolyLineWithHoles.Fill, shapePolyLineWithHoles.LineWidth, shapePolyLineWithHoles.Dash, geometryWithHoles, shapePolyLineWithHoles.Id);
                            // Replacing at the same Children index keeps the shape's drawing order
                            // among its siblings, while new shapes go on top. Every case below
                            // repeats this step.
                            if (Paths.ContainsKey(s.Id))
                            {
                                Path oldPath = Paths[s.Id];
                                var index = Children.IndexOf(oldPath);
                                Children.RemoveAt(index);
                                Children.Insert(index, pathWithHoles);
                                Paths[s.Id] = pathWithHoles;
                            }
                            else
                            {
                                Paths.Add(s.Id, pathWithHoles);
                                Children.Add(pathWithHoles);
                            }

                            break;
                        case ShapePolygon _:
                            var shapePolygon = (ShapePolygon)s;

                            // Polygon labels are drawn only while the view rectangle is under 500
                            // real units wide: for example a width of 400 shows the label and 600
                            // removes it.
                            if (s.DisplayLabel && ViewCoordinatesReal.Width < 500)
                            {
                                updateTextBlock($"{s.Id}", s.ShapeName, _coordConverter.RealToPixel_Point(shapePolygon.Points[0]));
                            }
                            else
                            {
                                removeTextBlock($"{s.Id}");
                            }

                            var polygonShapeGeometry = new StreamGeometry();

                            using (StreamGeometryContext sgc = polygonShapeGeometry.Open())
                            {
                                var points = _coordConverter.LineToScreenPoints(shapePolygon.Points.ToList());
                                // The polygon's points become one closed, filled ring.
                                addRing(sgc, points, true);
                            }
                            var pathshape = getNewPath(shapePolygon, shapePolygon.LineColor, shapePolygon.FillBrush, shapePolygon.LineWidth, shapePolygon.Dash, polygonShapeGeometry, shapePolygon.Id);
                            if (Paths.ContainsKey(s.Id))
                            {
                                Path oldPath = Paths[s.Id];
                                var index = Children.IndexOf(oldPath);
                                Children.RemoveAt(index);
                                Children.Insert(index, pathshape);
                                Paths[s.Id] = pathshape;
                            }
                            else
                            {
                                Paths.Add(s.Id, pathshape);
                                Children.Add(pathshape);
                            }

                            break;
                        case ShapePolyLine _:
                            var shapePolyLine = (ShapePolyLine)s;

                            if (s.DisplayLabel)
                            {
                                updateTextBlock($"{s.Id}", s.ShapeName, _coordConverter.RealToPixel_Point(shapePolyLine.Points[0]));
                            }
                            else
                            {
                                removeTextBlock($"{s.Id}");
                            }

                            geometry = new StreamGeometry();

                            using (StreamGeometryContext sgc = geometry.Open())
                            {
                                var points = _coordConverter.LineToScreenPoints(shapePolyLine.Points.ToList());
                                // Polylines stay open, unlike the rings above.
                                addPolyLine(sgc, points);
                            }
                            // A null fill leaves the line unfilled.
                            var pathline = getNewPath(shapePolyLine, shapePolyLine.LineColor, null, shapePolyLine.LineWidth, shapePolyLine.Dash, geometry, shapePolyLine.Id);
                            if (Paths.ContainsKey(s.Id))
                            {
                                Path oldPath = Paths[s.Id];
                                var index = Children.IndexOf(oldPath);
                                Children.RemoveAt(index);
                                Children.Insert(index, pathline);
                                Paths[s.Id] = pathline;
                            }
                            else
                            {
                                Paths.Add(s.Id, pathline);
                                Children.Add(pathline);
                            }

                            break;
                        case ShapeCircle _:
                            var circle = (ShapeCircle)s;

                            if (s.DisplayLabel)
                            {
                                updateTextBlock($"{s.Id}", s.ShapeName, _coordConverter.RealToPixel_Point(circle.Center));
                            }
                            else
                            {
                                removeTextBlock($"{s.Id}");
                            }

                            var circleGeometry = new StreamGeometry();

                            EllipseGeometry geometry112;
                            using (StreamGeometryContext stx = circleGeometry.Open())
                            {
                                double radius;
                                // RadiusIsUtm means the radius is in real units and must be
                                // scaled; otherwise it is already in pixels.
                                if (circle.RadiusIsUtm)
                                {
                                    // A square size is converted and its pixel width is taken as
                                    // the radius.
                                    var size = _coordConverter.RealToPixel_Size(new Size(circle.Radius, circle.Radius));
                                    radius = size.Width;
                                }
                                else
                                {
                                    radius = circle.Radius;
                                }

                                // The Path below is drawn from this ellipse around the pixel
                                // centre.
                                geometry112 = new EllipseGeometry(
                                                                  _coordConverter.RealToPixel_Point(circle.Center),
                                                                  radius,
                                                                  radius
                                                                );



                                var pathFigureCircle = PathGeometry.CreateFromGeometry(geometry112).Figures[0];
                                drawBezierFigure(stx, pathFigureCircle);
                            }
                            // The boundary brush and width give the stroke, and no dash style is
                            // applied.
                            var pathCircle = getNewPath(circle, circle.BoundaryBrush, circle.FillBrush, circle.BoundaryWidth, null, geometry112, circle.Id);
                            if (Paths.ContainsKey(s.Id))
                            {
                                Path oldPath = Paths[s.Id];
                                var index = Children.IndexOf(oldPath);
                                Children.RemoveAt(index);
                                Children.Insert(index, pathCircle);
                                Paths[s.Id] = pathCircle;
                            }
                            else
                            {
                                Paths.Add(s.Id, pathCircle);
                                Children.Add(pathCircle);
                            }
                            break;
                        case ShapeCircleArc _:
                            var circleArc = (ShapeCircleArc)s;

                            if (s.DisplayLabel)
                            {
                                updateTextBlock($"{s.Id}", s.ShapeName, _coordConverter.RealToPixel_Point(circleArc.Center));
                            }
                            else
                            {
                                removeTextBlock($"{s.Id}");
                            }

                            var pathGeometryArc = new StreamGeometry();

                            PathGeometry geomContainer;
                            using (StreamGeometryContext sgc = pathGeometryArc.Open())
                            {
                                // The radius is used directly as pixels, without conversion.
                                var r = circleArc.Radius;
                                var p = _coordConverter.RealToPixel_Point(circleArc.Center);
                                // Angles are in degrees; dividing by 180 and multiplying by pi
                                // gives radians.
                                var sa = circleArc.StartAngle / 180 * Math.PI;
                                var ea = circleArc.StopAngle / 180 * Math.PI;
                                // y is subtracted because screen y grows downward, so larger
                                // angles go up on screen. Example: centre (100,100), radius 10,
                                // StartAngle 0 and StopAngle 90 give a start of (110,100) and an
                                // end of (100,90).
                                Point start = new Point(r * Math.Cos(sa) + p.X, -r * Math.Sin(sa) + p.Y);
                                // IsLargeArc is false, so the shorter of the two arcs joining the
                                // endpoints at this radius is taken, swept clockwise on screen.
                                ArcSegment arcSeg = new ArcSegment(new Point(r * Math.Cos(ea) + p.X, -r * Math.Sin(ea) + p.Y), new Size(r, r), 0, false, SweepDirection.Clockwise, true);
                                var fig = new PathFigure(start, new List<PathSegment>() { arcSeg }, false);
                                geomContainer = new PathGeometry();
                                geomContainer.Figures.Add(fig);




                                drawBezierFigure(sgc, fig);
                            }
                            // The Path uses geomContainer, which holds the same figure; the stroke
                            // is the colour of BoundaryBrush.
                            var pathArc = getNewPath(circleArc, circleArc.BoundaryBrush.Color, circleArc.FillBrush, circleArc.BoundaryWidth, null, geomContainer, circleArc.Id);
                            if (Paths.ContainsKey(s.Id))
                            {
                                Path oldPath = Paths[s.Id];
                                var index = Children.IndexOf(oldPath);
                                Children.RemoveAt(index);
                                Children.Insert(index, pathArc);
                                Paths[s.Id] = pathArc;
                            }
                            else
                            {
                                Paths.Add(s.Id, pathArc);
                                Children.Add(pathArc);
                            }
                            break;
                        case ShapeLine _:
                            var shapeline = (ShapeLine)s;

                            // Both endpoints are converted straight to pixels.
                            var geometryLine = new LineGeometry(_coordConverter.RealToPixel_Point(shapeline.StartPoint), _coordConverter.RealToPixel_Point(shapeline.EndPoint));


                            // EndCap is applied to both ends of the line through getNewPath.
                            var pathshapeLine = getNewPath(shapeline, shapeline.LineColor, new SolidColorBrush(shapeline.LineColor), shapeline.LineWidth, shapeline.Dash, geometryLine, shapeline.Id, shapeline.EndCap);
                            if (Paths.ContainsKey(s.Id))
                            {
                                Path oldPath = Paths[s.Id];
                                var index = Children.IndexOf(oldPath);
                                Children.RemoveAt(index);
                                Children.Insert(index, pathshapeLine);
                                Paths[s.Id] = pathshapeLine;
                            }
                            else
                            {
                                Paths.Add(s.Id, pathshapeLine);
                                Children.Add(pathshapeLine);
                            }

                            break;
                        case ShapeArrow _:
                            var arrow = (ShapeArrow)s;

                            double xOffset = 0;
                            double yOffset = 0;

                            // Offset shifts the whole arrow by a fixed pixel distance toward
                            // OffsetAngle degrees, with y negated for screen direction. Example:
                            // Offset 5 at 90 degrees gives an xOffset of about 0 and a yOffset of
                            // -5, five pixels up.
                            if (arrow.Offset != 0)
                            {
                                var angleInRadians = arrow.OffsetAngle / 180 * Math.PI;
                                xOffset = arrow.Offset * Math.Cos(angleInRadians);
                                yOffset = -arrow.Offset * Math.Sin(angleInRadians);
                            }


                            // The shaft direction comes from the real coordinates, where y points
                            // up; the barb offsets below negate their y part to match screen
                            // space.
                            var xDiff = arrow.EndPoint.X - arrow.StartPoint.X;
                            var angle = Math.Atan2(arrow.EndPoint.Y - arrow.StartPoint.Y, xDiff);

                            var arrowStart = _coordConverter.RealToPixel_Point(arrow.StartPoint);
                            arrowStart.X += xOffset;
                            arrowStart.Y += yOffset;

                            var arrowEnd = _coordConverter.RealToPixel_Point(arrow.EndPoint);
                            arrowEnd.X += xOffset;
                            arrowEnd.Y += yOffset;

                            // The two barbs lie DEFAULT_ARROW_HEAD_ANGLE either side of the shaft
                            // direction.
                            var angle1 = angle + ShapeArrow.DEFAULT_ARROW_HEAD_ANGLE;
                            var angle2 = angle - ShapeArrow.DEFAULT_ARROW_HEAD_ANGLE;

                            var dx = Math.Cos(angle1) * arrow.ArrowHeadSize;
                            var dy = Math.Sin(angle1) * arrow.ArrowHeadSize;

                            // Start barbs sit ahead of the start along the shaft and end barbs sit
                            // behind the end, so each head points outward. Example: for a shaft
                            // along real +x (angle 0) and head angle A, the start barbs are at
                            // start.X + size·cos(A) and the end barbs at end.X − size·cos(A),
                            // mirrored about the line.
                            var arrowp1 = new Point(arrowStart.X + dx, arrowStart.Y - dy);
                            var arrowp2 = new Point(arrowEnd.X - dx, arrowEnd.Y + dy);

                            dx = Math.Cos(angle2) * arrow.ArrowHeadSize;

                            dy = Math.Sin(angle2) * arrow.ArrowHeadSize;

                            var arrowp3 = new Point(arrowStart.X + dx, arrowStart.Y - dy);
                            var arrowp4 = new Point(arrowEnd.X - dx, arrowEnd.Y + dy);



                            // Up to three open figures: the shaft, then a V at each end that has a
                            // head.
                            StreamGeometry arrowGeometry = new StreamGeometry();
                            using (StreamGeometryContext sgc = arrowGeometry.Open())
                            {
                                // Draw a line from StartPoint to EndPoint
                                sgc.BeginFigure(arrowStart, false, false);
                                sgc.LineTo(arrowEnd, true /* is stroked */, true /* is smooth join */);
                                if (arrow.ArrowAtStart)
                                {
                                    sgc.BeginFigure(arrowp1, false, false);
                                    sgc.LineTo(arrowStart, true /* is stroked */, true /* is smooth join */);
                                    sgc.LineTo(arrowp3, true /* is stroked */, true /* is smooth join */);
                                }
                                if (arrow.ArrowAtEnd)
                                {
                                    sgc.BeginFigure(arrowp2, false, false);
                                    sgc.LineTo(arrowEnd, true /* is stroked */, true /* is smooth join */);
                                    sgc.LineTo(arrowp4, true /* is stroked */, true /* is smooth join */);
                                }
                            }



                            // Every figure is unfilled, so only the stroke shows.
                            var pathArrow = getNewPath(arrow, arrow.LineColor, new SolidColorBrush(arrow.LineColor), arrow.LineWidth, arrow.Dash, arrowGeometry, arrow.Id);
                            if (Paths.ContainsKey(s.Id))
                            {
                                Path oldPath = Paths[s.Id];
                                var index = Children.IndexOf(oldPath);
                                Children.RemoveAt(index);
                                Children.Insert(index, pathArrow);
                                Paths[s.Id] = pathArrow;
                            }
                            else
                            {
                                Paths.Add(s.Id, pathArrow);
                                Children.Add(pathArrow);
                            }

                            break;
                        case ShapeRectangle _:

                            var rect = (ShapeRectangle)s;

                            // The centre and the size are both converted to pixels before the
                            // rectangle is built.
                            var center = _coordConverter.RealToPixel_Point(new Point((rect.MaxX + rect.MinX) / 2, (rect.MaxY + rect.MinY) / 2));
                            // Example: MinX 0, MaxX 10, MinY 0 and MaxY 4 give a real centre of
                            // (5,2) and a size of 10 by 4; if the converter maps these to centre
                            // (200,100) and 50 by 20 pixels, the rectangle spans (175,90) to
                            // (225,110).
                            var height = rect.MaxY - rect.MinY;
                            var width = rect.MaxX - rect.MinX;
                            var pixelSize = _coordConverter.RealToPixel_Size(new Size(width, height));
                            width = pixelSize.Width;
                            height = pixelSize.Height;

                            var rectGeom = new RectangleGeometry(new Rect(new Point(center.X - (width / 2), center.Y - (height / 2)), new Point(center.X + (width / 2), center.Y + (height / 2))));

                            // The fill is solid black.
                            var pathRect = getNewPath(rect, rect.LineColor, new SolidColorBrush(Colors.Black), rect.LineWidth, rect.Dash, rectGeom, rect.Id);
                            if (Paths.ContainsKey(s.Id))
                            {
                                Path oldPath = Paths[s.Id];
                                var index = Children.IndexOf(oldPath);
                                Children.RemoveAt(index);
                                Children.Insert(index, pathRect);
                                Paths[s.Id] = pathRect;
                            }
                            else
                            {
                                Paths.Add(s.Id, pathRect);
                                Children.Add(pathRect);
                            }
                            break;

                        case ShapePoint _:

                            var point = (ShapePoint)s;
                            // The point shape builds its own geometry around the pixel centre;
                            // stroke and fill come from its brushes.
                            var pointGeometry = point.GetGeometry(_coordConverter.RealToPixel_Point(point.Center));
                            var pathPoint = getNewPath(point, point.LineBrush, point.FillBrush, point.LineThickness, DashStyles.Solid, pointGeometry, point.Id);

                            // Semicircle points are outlined in their fill brush at a fifth of
                            // their size; for example Size 10 gives a stroke 2 wide.
                            if (point.PointType == PointTypes.SemiCircle || point.PointType == PointTypes.SemiCircle_Vertical)
                            {
                                pathPoint.Stroke = point.FillBrush;
                                pathPoint.StrokeThickness = point.Size / 5;
                            }

                            if (Paths.ContainsKey(s.Id))
                            {
                                Path oldPath = Paths[s.Id];
                                var index = Children.IndexOf(oldPath);
                                Children.RemoveAt(index);
                                Children.Insert(index, pathPoint);
                                Paths[s.Id] = pathPoint;
                            }
                            else
                            {
                                Paths.Add(s.Id, pathPoint);
                                Children.Add(pathPoint);
                            }

                            break;
                        case ShapeText _:

                            var shapeTExt = (ShapeText)s;

                            // Text is centred on the pixel location: for example text 40 wide and
                            // 10 high at (100,50) starts at (80,45).
                            var txtcenter = _coordConverter.RealToPixel_Point(shapeTExt.Location);
                            var formattedText = shapeTExt.FormattedText;


                            var txtheight = formattedText.Height;
                            var txtwidth = formattedText.Width;

                           
                            var loc = new Point(txtcenter.X - (txtwidth / 2), txtcenter.Y - (txtheight / 2));

                            // Building geometry lets the text be drawn as a filled Path with a
                            // thin 0.1 outline in the text colour, with the same tooltip and mouse
                            // handlers as other shapes.
                            var textPathGeometry = formattedText.BuildGeometry(loc);
                            var textPath = getNewPath(shapeTExt, shapeTExt.TextColor, new SolidColorBrush(shapeTExt.TextColor), 0.1, DashStyles.Solid, textPathGeometry, shapeTExt.Id);


                            // The rotation is added before the translation, so the offset moves
                            // the text without being turned by TextAngle.
                            var transGrp = new TransformGroup();
                            if (shapeTExt.TextAngle!=0)
                            {
                                  // The angle is negated because a positive WPF rotation turns
                                  // clockwise on screen, so a positive TextAngle turns the text
                                  // counterclockwise about its centre.
                                  transGrp.Children.Add(new RotateTransform(-shapeTExt.TextAngle, txtcenter.X, txtcenter.Y));
                            }


                            // Offset moves the text in pixels toward OffsetAngle degrees, with y
                            // negated as for arrows.
                            if (shapeTExt.Offset != 0)
                            {
                                var angleInRadians = shapeTExt.OffsetAngle / 180 * Math.PI;
                                var translateX = Math.Cos(angleInRadians) * shapeTExt.Offset;
                                var translateY = Math.Sin(angleInRadians) * shapeTExt.Offset;

                                transGrp.Children.Add(new TranslateTransform(translateX, -translateY));
                            }
                            // An empty group is not assigned, so a text with no angle and no
                            // offset gets no transform.
                            if (transGrp.Children.Count>0)
                            {
                                textPath.RenderTransform = transGrp;
                            }
                            


                            if (Paths.ContainsKey(s.Id))
                            {
                                Path oldPath = Paths[s.Id];
                                var index = Children.IndexOf(oldPath);
                                Children.RemoveAt(index);
                                Children.Insert(index, textPath);
                                Paths[s.Id] = textPath;
                            }
                            else
                            {
                                Paths.Add(s.Id, textPath);
                                Children.Add(textPath);
                            }

                            break;

                    }
                    pathCount++;
                    shapesToUpdate.Add(s.Id);
                }
            }

            // Flags are cleared by storing a new pair because a KeyValuePair cannot be changed in
            // place; writing existing keys is allowed once the loop over Values has ended.
            if (shapesToUpdate.Count>0)
            {
                foreach (var item in shapesToUpdate)
                {
                    Shapes[item] = new KeyValuePair<bool, IShape>(false, Shapes[item].Value);
                }
                
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Copies a figure into a stream geometry. Only BezierSegment segments are written, and
        /// segments of any other type are skipped.
        /// </summary>
        private void drawBezierFigure(StreamGeometryContext ctx, PathFigure figure)
        {
            ctx.BeginFigure(figure.StartPoint, figure.IsFilled, figure.IsClosed);
            foreach (var seg in figure.Segments.OfType<BezierSegment>())
            {
                ctx.BezierTo(seg.Point1, seg.Point2, seg.Point3, seg.IsStroked, seg.IsSmoothJoin);
            }
        }

        /// <summary>
        /// Wraps the colour in a SolidColorBrush and hands over to the brush overload.
        /// </summary>
        private Path getNewPath(IShape shape, Color borderColor, Brush backgroundFill, double strokeThickness, DashStyle dashStyle, Geometry geometry, int id , PenLineCap lineCap = PenLineCap.Flat)
        {
            Brush borderBrush = new SolidColorBrush(borderColor);
            return  getNewPath(shape, borderBrush, backgroundFill, strokeThickness, dashStyle, geometry, id, lineCap);
        }

        /// <summary>
        /// Creates the Path for one shape: Tag holds the Id that the mouse handlers look up, the
        /// dash style becomes a dash array, and then the tooltip and event handlers are attached.
        /// </summary>
        private Path getNewPath(IShape shape, Brush borderBrush, Brush backgroundFill, double strokeThickness, DashStyle dashStyle, Geometry geometry, int id, PenLineCap lineCap = PenLineCap.Flat)
        {
            var shapetype = shape.ShapeName;

            var p = new Path { Tag = id };

            if (dashStyle == DashStyles.Dash)
            {
                double[] doubles = new double[2] { 4,4 };

                p.StrokeDashArray = new DoubleCollection(doubles);
            }
            else if (dashStyle == DashStyles.Dot)
            {
                double[] doubles = new double[2] { 2, 2 };

                p.StrokeDashArray = new DoubleCollection(doubles);
            }

            p.Stroke = borderBrush;
            p.Fill = backgroundFill;
            p.StrokeThickness = strokeThickness;
            // Caps apply to both ends; the default Flat adds nothing past the endpoints.
            p.StrokeStartLineCap = lineCap;
            p.StrokeEndLineCap = lineCap;
            p.Data = geometry;
            // Because the tooltip is built here, each rebuilt Path shows the shape's current name
            // and attributes.
            updateTooltip(p, shape);

            p.MouseEnter += new MouseEventHandler(path_MouseEnter);
            p.MouseLeave += new MouseEventHandler(path_MouseLeave);
            p.MouseDown += new MouseButtonEventHandler(path_MouseDown);
            p.MouseUp += new MouseButtonEventHandler(path_MouseUp);
            // Marks the first MouseMove over this Path as handled and then unhooks itself, so
            // later moves are not marked. The variable is declared first so the lambda can refer
            // to itself.
            MouseEventHandler mouseMoveHandler = null;
            mouseMoveHandler = (s, e) =>
            {
                e.Handled = true;
                p.MouseMove -= mouseMoveHandler;
            };
            p.MouseMove += mouseMoveHandler;

            return p;
        }

        /// <summary>
        /// Builds or clears a Path's tooltip. A name alone gives a plain text tooltip, attributes
        /// give the name above a two-column list, and when there is neither, any earlier tooltip is
        /// removed.
        /// </summary>
        private void updateTooltip(Path path, IShape shape)
        {
            var shapeName = shape.ShapeName;
            if ((shape.Attributes != null && shape.Attributes.Count > 0) || !string.IsNullOrEmpty(shapeName))
            {
                // StaysOpen, together with a show duration of Int32.MaxValue milliseconds, keeps
                // the tooltip up while the pointer stays on the Path.
                var tooltip = new ToolTip { StaysOpen = true };
                if (shape.Attributes == null || shape.Attributes.Count == 0)
                {
                    var textBlock = new TextBlock() { Text = shapeName };
                    tooltip.Content = textBlock;
                }
                else
                {
                    var listView = new ListView();
                    var gridView = new GridView();
                    listView.View = gridView;

                    var gridViewAttribute = new GridViewColumn();
                    var gridViewValue = new GridViewColumn();
                    gridViewAttribute.Header = "Attrib.";
                    // Binding by the names Item1 and Item2 fits tuple-like items: the first column
                    // shows the attribute and the second its value.
                    gridViewAttribute.DisplayMemberBinding = new Binding("Item1");
                    gridViewValue.Header = "Val.";
                    gridViewValue.DisplayMemberBinding = new Binding("Item2");

                    gridView.Columns.Add(gridViewAttribute);
                    gridView.Columns.Add(gridViewValue);
                    foreach (var item in shape.Attributes)
                    {
                        listView.Items.Add(item);
                    }
                    var stackPanel = new StackPanel();
                    var textBlock = new TextBlock() { Text = shapeName };
                    stackPanel.Children.Add(textBlock);
                    stackPanel.Children.Add(listView);
                    tooltip.Content = stackPanel;

                }
                path.ToolTip = tooltip;
                ToolTipService.SetShowDuration(path, Int32.MaxValue);
            }
            else
            {
                // Clearing matters when UpdateShapeTooltip is called for a shape that has lost its
                // name and attributes.
                path.ToolTip = null;
            }
        }

        /// <summary>
        /// Moves and relabels the TextBlock whose Tag matches the Id, or creates one if none
        /// exists; the label's top-left corner goes at the pixel point.
        /// </summary>
        private void updateTextBlock(string id, string label, Point pixelPoint)
        {
            // The lookup calls ToString on each TextBlock's Tag, which setTextBlock always sets.
            var textBlock = Children.OfType<TextBlock>().Where(i => i.Tag.ToString() == id).FirstOrDefault();
            if (textBlock != null)
            {
                textBlock.Text = label;
                Canvas.SetLeft(textBlock, pixelPoint.X);
                Canvas.SetTop(textBlock, pixelPoint.Y);
            }
            else
            {
                setTextBlock(id, label, pixelPoint);
            }
        }

        /// <summary>
        /// Font size 8 with 1 pixel of padding over the shared translucent background.
        /// </summary>
        private void setTextBlock(string id, string label, Point pixelPoint)
        {
            var textBlock = new TextBlock() { Padding = new Thickness(1), Text = label, Tag = id, Background = _labelBackGroundBrush, FontSize = 8 };
            Children.Add(textBlock);
            Canvas.SetLeft(textBlock, pixelPoint.X);
            Canvas.SetTop(textBlock, pixelPoint.Y);
        }

        /// <summary>
        /// Removes only the first TextBlock with this Id, and does nothing if there is none.
        /// </summary>
        private void removeTextBlock(string id)
        {
            var txt = Children.OfType<TextBlock>().Where(i => i.Tag.ToString() == id).FirstOrDefault();
            if (txt != null)
            {
                Children.Remove(txt);
            }
        }
        #endregion
    }
}
