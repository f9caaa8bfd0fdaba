using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Mapper.HelperCode;

namespace Mapper.Layers
{
    /// <summary>
    /// This layer is for drawing the centers of sections onscreen. This layer also handles dragging the centers.
    /// </summary>
    public class DraggablePointsLayer : Canvas, IMapperLayer
    {
        /// <summary>
        /// Handling events raised by user when dragging the points around the screen
        /// sender = DraggablePointsLayer object that contains this point
        /// point.Key = the PointName of the DraggablePoint on which the event occurred
        /// point.Value = in real world coordinates, a Windows.Point object containing the x,y value of where the user dragged the point to.
        /// </summary>
        public delegate void PointDraggedEventHandler(object sender, KeyValuePair<string, Point> point);

        #region Class-wide variable declarations

        /// <summary>Utility object that converts pixel locations to real world locations in meters</summary>
        private CoordConverter _coordConverter;

        /// <summary>"Interface" to the map control object that this layer belongs to.</summary>
        private readonly MapControl _mapControl;

        /// <summary>
        /// Null until DraggablePoints or one of the Update overloads assigns it. Every redraw path
        /// checks for null first, but the drag and hit-test code does not.
        /// </summary>
        private List<DraggablePoint> _draggablePoints;
        /// <summary>
        /// True only between a left-button press (without the right button) and the matching
        /// MouseUp or LostMouseCapture. MouseMove moves a shape only while this is set.
        /// </summary>
        private bool _dragging;

        #endregion

        #region Properties

        /// <summary>This layer must have a name because the LayerManager needs to know how to access this layer by name.</summary>
        public string LayerName { get; set; } = string.Empty;

        /// <summary>
        /// Can the user click and drag the points around the screen. Set this to false if you don't want to allow
        /// the user to move these points by mouse or trackpad.
        /// </summary>
        public bool PointsAreDraggable { get; set; } = true;

        /// <summary>
        /// Should we move the point when the user clicks and drags it. Might not always want to move it.... like in the AddSectionsLayer where we let the user click and drag to
        /// add a section.
        /// </summary>
        public bool MovePointWhenDragged { get; set; } = true;

        /// <summary>
        /// Can make the points slightly transparent as the user drags them to see whats behind it.
        /// </summary>
        public double LayerOpacityDuringDrag { get; set; } = 1.0;

        /// <summary>Here we store the realworld coords for the points. Realworld meaning meters in Utm zone.</summary>
        private Rect _viewCoordinatesReal = Rect.Empty;

        /// <summary>The corners of the rectangle of boundary.</summary>
        private List<Point> _boundaryCoordinatesReal = new List<Point>();

        /// <summary>Handles when the user drags a section around the screen. Sender is this object, Tag = NodeName of dragged point and NewPointLocation</summary>
        public event PointDraggedEventHandler PointDraggedEvent;

        /// <summary>
        /// These three events share the drag delegate. The Point is in real-world meters, except
        /// for a double click, which always passes new Point(), that is (0,0).
        /// </summary>
        public event PointDraggedEventHandler PointMouseDownEvent;
        public event PointDraggedEventHandler PointMouseUpEvent;
        public event PointDraggedEventHandler PointMouseDoubleClickEvent;

        #endregion

        /// <summary>
        /// Requires a name for this layer. This needs to be unique so LayerManager can add and enumerate layers by this string name.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="mapControl"></param>
        public DraggablePointsLayer(string name, MapControl mapControl)
        {
            LayerName = name;
            SizeChanged += layer_SizeChanged;
            _mapControl = mapControl;
        }

        /// <summary>
        /// Collapsed or hidden layers skip drawing, so when Visibility changes the shapes are
        /// rebuilt to match the current view.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // recheck where things are onscreen when we get turned back on.
            if (e.Property == UIElement.VisibilityProperty)
            {
                updatePointsByFullRedraw();
            }
        }

        /// <summary>Updates the map when the size of the window changes, such as when the window is maximized.</summary>
        private void layer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_coordConverter != null)
                _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
            updatePointsByFullRedraw();
        }

        /// <summary>
        /// Which direction is up when displaying the map. This is to enable map rotations.
        /// In otherwords, -1 means the heading north is forward, 0 means the vehicle is heading east, +1 is south, and 2 is west.
        /// Values can also be fractions, and are wrapped into the range or ints are -1 to +2 or in degs, -90 to 270
        /// </summary>
        public double UpHeading { get; set; }

        /// <summary>
        /// Sets and gets the realworld coordinates that this Layer object is painting. These must be real world coords so Mapper can move this layer
        /// around the created map bitmap.
        /// </summary>
        public Rect ViewCoordinatesReal
        {
            get => _viewCoordinatesReal;
            set
            {
                if (_viewCoordinatesReal != value)
                {
                    _viewCoordinatesReal = value;
                }
                // The converter captures ActualWidth, ActualHeight and UpHeading at this
                // moment and is rebuilt on every assignment. That is why Update sets
                // UpHeading before this property.
                _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
            }
        }

        /// <summary>
        /// Sets and gets the coordinates of the boundary of this Layer object is painting. 
        /// These must be real world coords so Mapper can move this layer
        /// around the created map bitmap.
        /// This returns the entire box when set.
        /// This setter enables you to set the coordinates for rotated rectangular boundaries.
        /// Go clockwise from the upper right point.
        /// You do not need to repeat the starting point like these points are 0, 1, 2, 3, 0.  You only need to include 0,1,2, and 3.
        /// </summary>
        public List<Point> BoundaryCoordinatesReal
        {
            get
            {
                // An empty list falls back to the four corners of the view rectangle. They run
                // from (X,Y) up to (X,Y+H), across to (X+W,Y+H), then down to (X+W,Y). The list is
                // cached, so later changes to the view do not update it until the list is emptied
                // again.
                if (_boundaryCoordinatesReal.Count == 0)
                {
                    _boundaryCoordinatesReal = new List<Point>
                    {
                        new Point(ViewCoordinatesReal.X, ViewCoordinatesReal.Y),
                        new Point(ViewCoordinatesReal.X, ViewCoordinatesReal.Y + ViewCoordinatesReal.Height),
                        new Point(ViewCoordinatesReal.X + ViewCoordinatesReal.Width, ViewCoordinatesReal.Y + ViewCoordinatesReal.Height),
                        new Point(ViewCoordinatesReal.X + ViewCoordinatesReal.Width, ViewCoordinatesReal.Y)
                    };
                }

                return _boundaryCoordinatesReal;

            }
            set
            {
                if (_boundaryCoordinatesReal != value)
                {
                    // The caller's list is stored as the same instance, not copied, so later edits
                    // by the caller show up here.
                    _boundaryCoordinatesReal = value;
                }
            }
        }

        /// <summary>
        /// Returns the points to draw on the screen.
        /// Also sets and gets the points to draw on the screen. When you gete a draggableoint from the list
        /// you may read-only access the PointName, PixelWidth, PixelHeight, DraggablePointType, fill, CenterUtm, and DisplayName properties.
        /// Mostly it is a good idea to read those properties only since they are set internally.
        /// This layer mostly interfaces through the DraggablePoints list when it comes time to programmatically adjust the DraggablePointsLayer.
        /// Basic Usage: This layer is for drawing the center of a section on the screen and showing the red dot around the screen. You will 
        /// want to set the points in this layer to the sections center and the name to the name of the node to the node name.
        /// </summary>
        public List<DraggablePoint> DraggablePoints
        {
            get { return _draggablePoints; }
            set
            {
                _draggablePoints = value;
                // Any assignment, including the same list, clears and recreates every child.
                // Assigning null leaves the existing shapes onscreen, because the redraw returns
                // early.
                updatePointsByFullRedraw();
            }
        }

        /// <summary>
        /// You can set both the coordinates displayed by this layer and the points you want to show all in one go using this method.
        /// This method will be the fastest way to show a number of draggable points for the first time.
        /// The viewCoordinatesReal must contain the real-world coordinates of the lower left corner and the upper right corner of the 
        /// area that this layer will be drawing onto the map bitmap. All of the main Layer objects except the ImageFileTileSet receive 
        /// these coordinates in Mapper2.Update.
        /// </summary>
        public void Update(Rect viewCoordinatesReal, double upHeading)
        {
            UpHeading = upHeading;
            // UpHeading must be assigned first, because the ViewCoordinatesReal setter reads it
            // when it builds the converter.
            ViewCoordinatesReal = viewCoordinatesReal;
            updatePointsByFullRedraw();
        }

        /// <summary>
        /// Update the coordinates of the map displayed and the list of points to show in 1 go. Thus saving some overhead.
        /// </summary>
        /// <param name="viewCoordinatesReal">a rectangle representing realworld bounds in meters.</param>
        /// <param name="draggablePoints">a list of points that you want to show on the map.</param>
        /// <param name="upHeading">Which direction is up when displaying the map. This is to enable map rotations.
        /// In otherwords, -1 means the heading north is forward, 0 means the vehicle is heading east, +1 is south, and 2 is west
        /// Values can also be fractions, and are wrapped into the range or ints are -1 to +2 or in degs, -90 to 270.</param>
        public void Update(Rect viewCoordinatesReal, List<DraggablePoint> draggablePoints, double upHeading)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            DraggablePoints = draggablePoints;
        }

        /// <summary>
        /// Looks through the DraggablePoints list for the index of the point to update, as indentified by the UpdatedPoint.PointName field.
        /// It takes it then updates the list with the routes new values.
        /// Then it updates the layer with the new point.
        /// </summary>
        public void UpdatePointPosition(Rect viewCoordinatesReal, List<DraggablePoint> draggablePoints, double upHeading)
        {
            // don't bother updating the points when we aren't onscreen.
            if (IsVisible == false)
                return;

            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;

            // The first call just adopts the incoming list and does a full redraw. After that the
            // method merges by PointName.
            if (DraggablePoints == null)
            {
                DraggablePoints = draggablePoints;
                return;
            }


            // This is the same list instance as _draggablePoints, not a copy, so the in-place
            // replacements below change the stored list directly.
            List<DraggablePoint> workingCopyOfDraggablePoints = _draggablePoints;
            List<DraggablePoint> newPoints = new List<DraggablePoint>();

            // make quick serarching dictionary
            Dictionary<string, (int, DraggablePoint)> pointDictionary = new Dictionary<string, (int, DraggablePoint)>();
            for (int i=0; i<DraggablePoints.Count; i++)
            {
                // Dictionary.Add throws if two existing points share a PointName. Names must be
                // unique within the layer.
                pointDictionary.Add(DraggablePoints[i].PointName, (i, DraggablePoints[i]));
            }

            // for each of our draggable points that came in, find them in our exiting list and update them.
            foreach (DraggablePoint dp in draggablePoints)
            {
                if (pointDictionary.ContainsKey(dp.PointName))
                {
                    workingCopyOfDraggablePoints[pointDictionary[dp.PointName].Item1] = dp;
                    continue;
                }

                // Points not yet known are appended and also collected in newPoints, so that only
                // they get new shapes. Existing shapes are moved, not recreated.
                workingCopyOfDraggablePoints.Add(dp);
                newPoints.Add(dp);
            }

            // see if we got new points then add them.
            if (newPoints.Count > 0)
                updatePointsByFullRedraw(newPoints);

            _draggablePoints = workingCopyOfDraggablePoints;

            Dictionary<string, Shape> shapeDictionary = new Dictionary<string, Shape>();
            foreach(Shape child in Children.OfType<Shape>()) 
            {
                // Every shape child must have a non-null Tag unique within the canvas; otherwise
                // this line throws.
                shapeDictionary.Add(child.Tag.ToString(), child); 
            }

            Dictionary<string, TextBlock> textBlockDictionary = new Dictionary<string, TextBlock>();
            foreach (TextBlock child in Children.OfType<TextBlock>())
            {
                // Keyed by the same PointName tags as the shapes. A TextBlock exists only for
                // points drawn with DisplayName set.
                textBlockDictionary.Add(child.Tag.ToString(), child);
            }

            // Moves all of the Shapes and TextBlocks that we were given to display.
            foreach (DraggablePoint dp in draggablePoints)
            {
                Point pxl = _coordConverter.RealToPixel_Point(dp.CenterUtm);

                // This throws KeyNotFoundException if the point has no shape. That can happen when
                // the full redraw above returned early because the layer was not Visible.
                Shape shape = shapeDictionary[dp.PointName];
                Canvas.SetLeft(shape, pxl.X - (shape.Width / 2.0));
                Canvas.SetTop(shape, pxl.Y - (shape.Height / 2.0));
                shape.Fill = dp.Fill;

                // A point whose DisplayName was off at creation has no TextBlock. Turning it on
                // here still looks up a missing key.
                if (!dp.DisplayName)
                    continue;

                TextBlock tb = textBlockDictionary[dp.PointName];
                tb.IsHitTestVisible = false;
                tb.Text = string.IsNullOrEmpty(dp.DisplayPointName) == true ? dp.PointName : dp.DisplayPointName;
                // The label sits to the right of the marker and one marker height above its
                // center. For example, a 12x12 marker at pixel (100,50) puts the label at
                // (108,38).
                Canvas.SetLeft(tb, pxl.X + (dp.PixelWidth / 1.5));
                Canvas.SetTop(tb, pxl.Y - (dp.PixelHeight));
            }
        }

        /// <summary>
        /// Loops through the draggablePointsList and creates the proper shape object that it finds in the list.
        /// Adds these shapes to the layer.
        /// </summary>
        private void updatePointsByFullRedraw()
        {
            // Without a converter, nothing can be placed. Both are set through Update or the
            // properties, in either order.
            if (_coordConverter == null || DraggablePoints == null)
                return;

            Children.Clear();

            updatePointsByFullRedraw(DraggablePoints);
        }

        /// <summary>
        /// This function adss the points we receive with the updatePointPosition method to the layer.
        /// This assumes that there are no shapes on the map bitmap and we are loading shaped for the first time.
        /// </summary> 
        /// <param name="newPoints">New shapes to add to the layer.</param>
        private void updatePointsByFullRedraw(List<DraggablePoint> newPoints)
        {
            // Skips drawing while hidden. OnPropertyChanged redraws when Visibility changes.
            if (Visibility != Visibility.Visible)
                return;

            int counter = 0;
            foreach (DraggablePoint dp in newPoints)
            {
                // Converts the real-world center to layer pixels. Each shape is then offset by
                // half its size so that it is centered on this point.
                Point pxl = _coordConverter.RealToPixel_Point(dp.CenterUtm);

                switch (dp.DraggablePointType)
                {
                    case DraggablePointTypes.Circle:

                        Ellipse ellipse = new Ellipse()
                        {
                            Fill = dp.Fill,
                            StrokeThickness = dp.BorderThickness,
                            Stroke = new SolidColorBrush(dp.BorderColor),
                            Width = dp.PixelWidth,
                            Height = dp.PixelHeight,
                            Tag = dp.PointName,
                            Name = @"pt" + counter.ToString(),
                            ToolTip = dp.PointToolTip
                        };

                        if (PointsAreDraggable)
                        {
                            ellipse.Cursor = dp.DragCursor;
                            ellipse.MouseDown += dragPoint_MouseDown;
                            ellipse.MouseUp += dragPoint_MouseUp;
                            ellipse.MouseMove += dragPoint_MouseMove;
                            ellipse.LostMouseCapture += dragPoint_LostMouseCapture;
                        }

                        Children.Add(ellipse);
                        Canvas.SetLeft(ellipse, pxl.X - ellipse.Width / 2);
                        Canvas.SetTop(ellipse, pxl.Y - ellipse.Height / 2);
                        break;
                    case DraggablePointTypes.Square:

                        Rectangle _rect = new Rectangle()
                        {
                            Fill = dp.Fill,
                            StrokeThickness = dp.BorderThickness,
                            Stroke = new SolidColorBrush(dp.BorderColor),
                            Width = dp.PixelWidth,
                            Height = dp.PixelHeight,
                            Tag = dp.PointName,
                            Name = @"pt" + counter.ToString(),
                            ToolTip = dp.PointToolTip
                        };

                        if (PointsAreDraggable)
                        {
                            _rect.Cursor = dp.DragCursor;
                            _rect.MouseDown += dragPoint_MouseDown;
                            _rect.MouseUp += dragPoint_MouseUp;
                            _rect.MouseMove += dragPoint_MouseMove;
                            _rect.LostMouseCapture += dragPoint_LostMouseCapture;

                        }
                        Children.Add(_rect);
                        Canvas.SetLeft(_rect, pxl.X - _rect.Width / 2);
                        Canvas.SetTop(_rect, pxl.Y - _rect.Height / 2);
                        break;

                    case DraggablePointTypes.Triangle:

                        Polygon poly = new Polygon()
                        {
                            Fill = dp.Fill,
                            StrokeThickness = dp.BorderThickness,
                            Stroke = new SolidColorBrush(dp.BorderColor)
                        };
                        // The points are in unit coordinates. With Stretch.Fill, the triangle is
                        // scaled to fill PixelWidth x PixelHeight, with its apex at the top
                        // center.
                        PointCollection points = new PointCollection
                        {
                            new Point(0, 1),
                            new Point(0.5, 0),
                            new Point(1, 1)
                        };
                        poly.Points = points;
                        poly.Stretch = Stretch.Fill;

                        poly.Width = dp.PixelWidth;
                        poly.Height = dp.PixelHeight;
                        poly.Tag = dp.PointName;
                        poly.Name = "pt" + counter.ToString();
                        poly.ToolTip = dp.PointToolTip;
                        if (PointsAreDraggable)
                        {
                            poly.Cursor = dp.DragCursor;
                            poly.MouseDown += dragPoint_MouseDown;
                            poly.MouseUp += dragPoint_MouseUp;
                            poly.MouseMove += dragPoint_MouseMove;
                            poly.LostMouseCapture += dragPoint_LostMouseCapture;

                        }
                        Children.Add(poly);
                        Canvas.SetLeft(poly, pxl.X - poly.Width / 2);
                        Canvas.SetTop(poly, pxl.Y - poly.Height / 2);
                        break;

                    case DraggablePointTypes.Cross:

                        Polygon cross = new Polygon()
                        {
                            Fill = dp.Fill,
                            StrokeThickness = dp.BorderThickness,
                            Stroke = new SolidColorBrush(dp.BorderColor)
                        };

                        // Arm thickness as a fraction of the marker size. With 0.05 on a 20 px
                        // marker, the arms are 1 px thick, running through 0.475 to 0.525.
                        Double gap = 0.05;

                        PointCollection crossPoints = new PointCollection
                        {
                            new Point(0,0.5-gap/2),
                            new Point(0.5 - gap/2,0.5-gap/2),
                            new Point(0.5-gap/2,0),
                            new Point(0.5+gap/2,0),
                            new Point(0.5+gap/2,0.5-gap/2),
                            new Point(1,0.5-gap/2),
                            new Point(1,0.5+gap/2),
                            new Point(0.5+gap/2,0.5+gap/2),
                            new Point(0.5+gap/2,1),
                            new Point(0.5-gap/2,1),
                            new Point(0.5-gap/2,0.5+gap/2),
                            new Point(0,0.5+gap/2)

                        };
                        cross.Points = crossPoints;
                        cross.Stretch = Stretch.Fill;

                        cross.Width = dp.PixelWidth;
                        cross.Height = dp.PixelHeight;
                        cross.Tag = dp.PointName;
                        cross.Name = "pt" + counter.ToString();
                        cross.ToolTip = dp.PointToolTip;
                        if (PointsAreDraggable)
                        {
                            cross.Cursor = dp.DragCursor;
                            cross.MouseDown += dragPoint_MouseDown;
                            cross.MouseUp += dragPoint_MouseUp;
                            cross.MouseMove += dragPoint_MouseMove;
                            cross.LostMouseCapture += dragPoint_LostMouseCapture;

                        }
                        Children.Add(cross);
                        Canvas.SetLeft(cross, pxl.X - cross.Width / 2);
                        Canvas.SetTop(cross, pxl.Y - cross.Height / 2);
                        break;


                    case DraggablePointTypes.Custom:
                        // The caller's polygon is used itself, not copied, and this code sets its
                        // size, Tag and handlers. A Polygon can have only one parent, and a full
                        // redraw adds it again, so the same polygon cannot appear twice.
                        Polygon customPoly = dp.CustomPointShape;
                        customPoly.Width = dp.PixelWidth;
                        customPoly.Height = dp.PixelHeight;
                        customPoly.Tag = dp.PointName;
                        customPoly.Name = "pt" + counter.ToString();
                        customPoly.ToolTip = dp.PointToolTip;
                        if (PointsAreDraggable)
                        {
                            customPoly.Cursor = dp.DragCursor;
                            customPoly.MouseDown -= dragPoint_MouseDown;
                            customPoly.MouseUp -= dragPoint_MouseUp;
                            customPoly.MouseMove -= dragPoint_MouseMove;
                            customPoly.LostMouseCapture -= dragPoint_LostMouseCapture;
                            customPoly.MouseDown += dragPoint_MouseDown;
                            customPoly.MouseUp += dragPoint_MouseUp;
                            customPoly.MouseMove += dragPoint_MouseMove;
                            customPoly.LostMouseCapture += dragPoint_LostMouseCapture;

                        }
                        Children.Add(customPoly);
                        Canvas.SetLeft(customPoly, pxl.X - customPoly.Width / 2);
                        Canvas.SetTop(customPoly, pxl.Y - customPoly.Height / 2);
                        break;
                }

                if (dp.DisplayName)
                {
                    TextBlock tb = new TextBlock
                    {
                        IsHitTestVisible = false,
                        Text = string.IsNullOrEmpty(dp.DisplayPointName) == true ? dp.PointName : dp.DisplayPointName,
                        Tag = dp.PointName,
                        FontSize = dp.FontSize
                    };
                    Children.Add(tb);
                    Canvas.SetLeft(tb, pxl.X + (dp.PixelWidth / 1.5));
                    Canvas.SetTop(tb, pxl.Y - (dp.PixelHeight));

                }
                counter++;
            }
            // Requests a repaint after the children have changed.
            InvalidateVisual();
        }

        /// <summary>
        /// Return the name of the draggable point object if the user was dragging one.
        /// </summary>
        public string NameOfDragPoint { get; set; }

        private void dragPoint_MouseDown(object sender, MouseButtonEventArgs e)
        {
            //Never drag the Center Display
            if (_mapControl.TypeOfCursorOverride != null)
                return;

            Shape shape = (Shape)sender;
            NameOfDragPoint = shape.Tag.ToString();

            // A second click within the system double-click time raises the double-click event
            // instead of starting a drag.
            if (e.ClickCount > 1)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {

                    PointMouseDoubleClickEvent?.Invoke(this, new KeyValuePair<string, Point>(NameOfDragPoint, new Point()));
                }
            }
            else
            {
                // Only a plain left press starts a drag. A right-button press still raises
                // PointMouseDownEvent but reports the raw click position.
                _dragging = e.LeftButton == MouseButtonState.Pressed && e.RightButton == MouseButtonState.Released;
                Point newPoint = _coordConverter.PixelToReal_Point(e.GetPosition(this));

                if (_dragging || string.IsNullOrEmpty(NameOfDragPoint))
                {
                    // A drag reports the real-world center of the nearest point, not the exact
                    // click position, so listeners get a snapped location.
                    newPoint = findClosestPointInDraggablePoints(_coordConverter.PixelToReal_Point(e.GetPosition((IInputElement)this)));
                    // Capturing the mouse keeps MouseMove and MouseUp coming to this shape even
                    // when the cursor leaves it during a fast drag.
                    shape.CaptureMouse();
                }

                if (PointMouseDownEvent != null)
                    PointMouseDownEvent.Invoke(this, new KeyValuePair<string, Point>(NameOfDragPoint, newPoint));
            }
            e.Handled = true;
        }


        private Point findClosestPointInDraggablePoints(Point clickPoint)
        {
            Point retPoint = new Point();
            // Returns (0,0) if DraggablePoints is empty. With equal distances, the earlier point
            // in the list wins.
            double shortestDistance = double.MaxValue;
            foreach (DraggablePoint dp in DraggablePoints)
            {
                double distance = (clickPoint - dp.CenterUtm).Length;
                if (distance < shortestDistance)
                {
                    retPoint = dp.CenterUtm;
                    shortestDistance = distance;
                }
            }
            return retPoint;
        }


        private void dragPoint_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragging)
            {
                _dragging = false;

                if (PointMouseUpEvent != null)
                {
                    // Reports the release position in real-world meters, not the snapped center.
                    Point newPoint = _coordConverter.PixelToReal_Point(e.GetPosition(this));
                    PointMouseUpEvent.Invoke(this, new KeyValuePair<string, Point>(NameOfDragPoint, newPoint));
                }

                // Restores the full opacity that MouseMove may have lowered during the drag.
                Opacity = 1.0;
                ((Shape)sender).ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Used to cover the issue of when the cursor moves super fast and OUTSIDE of the object and the code never received the MouseUp event.
        /// Thus being that the point you where moving stayed glued to the cursor.
        /// </summary>
        private void dragPoint_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_dragging)
            {
                // Clearing _dragging first makes this handler's own ReleaseMouseCapture, and a
                // following MouseUp, do nothing. The up event is raised only once.
                _dragging = false;

                if (PointMouseUpEvent != null)
                {
                    Point newPoint = _coordConverter.PixelToReal_Point(e.GetPosition(this));
                    PointMouseUpEvent.Invoke(this, new KeyValuePair<string, Point>(NameOfDragPoint, newPoint));
                }

                Opacity = 1.0;
                ((Shape)sender).ReleaseMouseCapture();
            }
        }
        private void dragPoint_MouseMove(object sender, MouseEventArgs e)
        {
            // With MovePointWhenDragged off, the shape stays put and no PointDraggedEvent is
            // raised, but the down and up events still fire.
            if (_dragging && MovePointWhenDragged)
            {
                Shape shape = (Shape)sender;

                Opacity = LayerOpacityDuringDrag;
                
                // The shape follows the raw cursor in pixels, while the drag event converts the
                // same point back to meters.
                Point newPoint = e.GetPosition(this);

                Canvas.SetLeft(shape, newPoint.X - shape.Width / 2);
                Canvas.SetTop(shape, newPoint.Y - shape.Height / 2);

                // move the tb (displayname) along with the shape when we drag it.
                var tb = Children.OfType<TextBlock>().Where(i => i.Tag.ToString() == shape.Tag.ToString()).FirstOrDefault();
                if (tb != null)
                {
                    // Uses the shape's rendered size, so the label keeps the same offset as when
                    // it was placed.
                    Canvas.SetLeft(tb, newPoint.X + (shape.ActualWidth / 1.5));
                    Canvas.SetTop(tb, newPoint.Y - shape.ActualHeight);
                }

                PointDraggedEvent?.Invoke(this, new KeyValuePair<string, Point>(NameOfDragPoint, _coordConverter.PixelToReal_Point(newPoint)));
            }
        }
        public EventHandler dragPointEllipse_LayoutUpdated { get; set; }
    }
}
