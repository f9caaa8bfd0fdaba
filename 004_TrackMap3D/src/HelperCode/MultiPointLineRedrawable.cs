/*
 * Keeps an ordered list of map coordinates and the editable polyline drawn from it, and keeps the
 * two in step. GenerateLine turns the coordinates into point nodes, a segment between each pair of
 * consecutive points and, when splitting is allowed, a clickable midpoint per segment. The mouse
 * handlers then edit both collections in place: clicking a midpoint splits its segment,
 * right-clicking a point removes it, and dragging a point writes its new position back into the
 * coordinate list. When the line has a locked first node, dragging that node moves the other nodes
 * by the same step. Elements are rebuilt from scratch only when UTMPoints is assigned or
 * AllowSplitting changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommonLib;
using CommonLib.HelperCode;

namespace TrackMap3D.HelperCode
{
    public class MultiPointLineRedrawable : NotifyPropertyChanged
    {
        private ObservableCollection<Point> _points;
        private object _tag;
        /// <summary>
        /// Last position of the locked node seen during a drag. It is set on mouse-down and moved
        /// forward on each move, so each move shifts the other nodes only by the step since the
        /// previous move.
        /// </summary>
        private Point _originalLockedNodeLocation;
        public ExtendedObservableCollection<RedrawableElement> Elements
        {
            get => _elements;
            private set => setValue(ref _elements, value, nameof(Elements));
        }

        /// <summary>
        /// Assigning a new collection rebuilds Elements through propertyChangingHandler. Edits
        /// inside the collection don't, so the split, remove and drag handlers update Elements and
        /// this list together themselves.
        /// </summary>
        public ObservableCollection<Point> UTMPoints
        {
            get => _points;
            set => setValue(ref _points, value, nameof(UTMPoints));
        }
        public RedrawableLineTypes LineType { get; set; } = RedrawableLineTypes.PointNode;
        public bool UseLockedNode { get; set; } = false;

        private readonly byte _nodeTransparency = 180;
        /// <summary>
        /// Computed from LineType with alpha 180 of 255 on each read. It is read when a point is
        /// created or a midpoint is split, so changing LineType later doesn't recolour existing
        /// nodes.
        /// </summary>
        public Color RealPointsFill => 
                LineType switch
                {
                    RedrawableLineTypes.DraftNode => Color.FromArgb(_nodeTransparency, Colors.MediumPurple.R, Colors.MediumPurple.G, Colors.MediumPurple.B), 
                    RedrawableLineTypes.SurveyNode => Color.FromArgb(_nodeTransparency, Colors.SandyBrown.R, Colors.SandyBrown.G, Colors.SandyBrown.B),
                    _ => Color.FromArgb(_nodeTransparency, Colors.Red.R, Colors.Red.G, Colors.Red.B)      
                };

        private Color _realPointsBorder = Colors.Black;
        public Color RealPointsBorder
        {
            get => _realPointsBorder;
            set => setValue(ref _realPointsBorder, value, nameof(RealPointsBorder));
        }

        private Color _pseudoPointsFill = Colors.White;
        public Color PseudoPointsFill
        {
            get => _pseudoPointsFill;
            set => setValue(ref _pseudoPointsFill, value, nameof(PseudoPointsFill));
        }

        private Color _pseudoPointsBorder = Colors.Red;
        public Color PseudoPointsBorder
        {
            get => _pseudoPointsBorder;
            set => setValue(ref _pseudoPointsBorder, value, nameof(PseudoPointsBorder));
        }

        private Color _lineColor = Colors.Black;
        private ExtendedObservableCollection<RedrawableElement> _elements = new ExtendedObservableCollection<RedrawableElement>();

        public Color LineColor
        {
            get => _lineColor;
            set => setValue(ref _lineColor, value, nameof(LineColor));
        }

        private string _name = "Draggable-Line";
        public string Name
        {
            get => _name;
            set => setValue(ref _name, value, nameof(Name));
        }

        private bool _allowSplitting = true;

        public bool AllowSplitting
        {
            get => _allowSplitting;
            set
            {
                var changed = _allowSplitting != value;
                // setValue runs before the rebuild so GenerateLine already sees the new value when
                // deciding whether to emit midpoints.
                setValue(ref _allowSplitting, value, nameof(AllowSplitting));
                if (changed && UTMPoints != null)
                {
                    Elements.Clear();
                    Elements.AddAll(GenerateLine(UTMPoints));
                }
            }
        }

        public object Tag
        {
            get => _tag;
            set => setValue(ref _tag, value, nameof(Tag));
        }

        /// <summary>
        /// The selected point node, or else the first point node in Elements order; null when
        /// Elements holds no point node.
        /// </summary>
        public RedrawableElement SelectedOrFirstPointRedrawable => Elements.FirstOrDefault(e => e.IsSelected && IsPointNode(e)) ?? Elements.FirstOrDefault(IsPointNode);

        public delegate void PreSelectedPointChangedHandler();
        public event PreSelectedPointChangedHandler PreSelectedPointChanged;

        public delegate void SelectedPointChangedHandler();
        public event SelectedPointChangedHandler SelectedPointChanged;

        public event MouseEventHandler ElementMouseDown;
        public event MouseEventHandler ElementMouseUp;
        public event MouseEventHandler ElementMouseMove;

        public MultiPointLineRedrawable(RedrawableLineTypes lineType)
        {
            // Survey and primary-unlocked lines get a locked first node. Subscribing to its own
            // PropertyChanging is what turns a later UTMPoints assignment into a rebuild.
            LineType = lineType;
            
            if(lineType == RedrawableLineTypes.SurveyNode || lineType == RedrawableLineTypes.PrimaryUnlockedNode)
                UseLockedNode = true;

            PropertyChanging += propertyChangingHandler;
        }

        /// <summary>
        /// Ignores -1, which IndexOf returns for an element not in Elements. Both events fire
        /// around the change, and only the newly selected node is redrawn here.
        /// </summary>
        public void setSelectedPoint(int index)
        {
            if (index == -1)
                return;

            PreSelectedPointChanged?.Invoke();
            deselectAllNodes();
            Elements[index].IsSelected = true;
            Elements[index].Redraw();
            SelectedPointChanged?.Invoke();
        }

        public void deselectAllNodes()
        {
            foreach (var n in Elements.Where(e=>e.IsSelected))
                n.IsSelected = false;
        }

        /// <summary>
        /// Neighbours are found through element anchors, not list order. Forward looks for a
        /// segment whose PointA is the pin and returns its PointB, falling back to a midpoint
        /// anchored at PointA; backward mirrors this with PointB. Returns null at either end of the
        /// line.
        /// </summary>
        public RedrawableElement getNextPointRedrawable(bool forward, RedrawableElement selectedPoint = null)
        {
            var pinPoint = selectedPoint ?? SelectedOrFirstPointRedrawable;
            if (pinPoint == null) 
                return null;

            if (forward)
            {
                return (Elements.FirstOrDefault(e => e is LineWithAnchorsRedrawable line && line.PointA == pinPoint) 
                        as LineWithAnchorsRedrawable)?.PointB ??
                        (Elements.FirstOrDefault(e => e is PointWithAnchorsRedrawable point && point.PointA == pinPoint) 
                        as PointWithAnchorsRedrawable)?.PointB;
            }

            return (Elements.FirstOrDefault(e => e is LineWithAnchorsRedrawable line && line.PointB == pinPoint) 
                    as LineWithAnchorsRedrawable)?.PointA ??
                    (Elements.FirstOrDefault(e => e is PointWithAnchorsRedrawable point && point.PointB == pinPoint) 
                    as PointWithAnchorsRedrawable)?.PointA;
        }

        public void changeSelectedPoint(bool moveToNext)
        {
            var nextPointRedrawable = getNextPointRedrawable(moveToNext);
            if (nextPointRedrawable != null)
                setSelectedPoint(Elements.IndexOf(nextPointRedrawable));
        }

        /// <summary>
        /// Lazily yields the elements; nothing is built until the result is enumerated. Fewer than
        /// two coordinates give no elements. For P0,P1,P2 with splitting on, the order is
        /// segment01, mid01, P0, segment12, mid12, P1, P2.
        /// </summary>
        public IEnumerable<RedrawableElement> GenerateLine(ObservableCollection<Point> points)
        {
            if (points.Skip(1).Any() == false)
                yield break;

            var parsedPoints = points.Select(generateRealPoint);
            var previousPoint = parsedPoints.First();
            previousPoint.IsSelected = true;

            foreach (var currentPoint in parsedPoints.Skip(1))
            {
                // Draft and survey lines draw their segments as arrows.
                yield return generateLineSegment(previousPoint, currentPoint, LineType == RedrawableLineTypes.DraftNode || LineType == RedrawableLineTypes.SurveyNode); 

                if (AllowSplitting)
                    yield return generatePseudoPoint(previousPoint, currentPoint);

                yield return previousPoint;

                previousPoint = currentPoint;
            }

            // Each point is yielded after its outgoing segment, so the last point, which has none,
            // is added here.
            yield return previousPoint;
        }

        /// <summary>
        /// The index comes from Select's indexed overload. Only index 0 with UseLockedNode set
        /// becomes a LockedPointRedrawable. Names are Name, "_" and the index passed through
        /// SanitiseName; an empty or whitespace Name leaves the node unnamed.
        /// </summary>
        private RedrawableElement generateRealPoint(Point point, int index)
        {
            RedrawableElement realPoint;
            if (UseLockedNode && index == 0)
                realPoint = new LockedPointRedrawable
                {
                    CenterUtm = point,
                    IsDraggable = true,
                    Name = !string.IsNullOrWhiteSpace(Name) ? RedrawableElement.SanitiseName(Name + "_" + index.ToString()) : null,
                    FillColor = RealPointsFill,
                    BorderColor = RealPointsBorder,
                    ShowSelected = LineType != RedrawableLineTypes.SurveyNode
                };
            else
                realPoint = new PointRedrawable
                {
                    CenterUtm = point,
                    IsDraggable = true,
                    Name = !string.IsNullOrWhiteSpace(Name) ? RedrawableElement.SanitiseName(Name + "_" + index.ToString()) : null,
                    FillColor = RealPointsFill,
                    BorderColor = RealPointsBorder,
                    ShowSelected = LineType != RedrawableLineTypes.SurveyNode
                };

            // Right-click removes the point, and PropertyChanging copies a dragged position back
            // into UTMPoints.
            realPoint.MouseRightButtonDown += rightButtonDown;
            realPoint.PropertyChanging += point_PropertyChanging;

            realPoint.MouseDown += elementMouseDown;
            realPoint.MouseUp += elementMouseUp;
            realPoint.MouseMove += elementMouseMove;
            
            return realPoint;
        }

        private void elementMouseMove(object sender, MouseEventArgs e)
        {
            // A null e isn't filtered, so such a call is handled as though the left button were
            // held.
            if (e != null && e.LeftButton != MouseButtonState.Pressed) 
                return;

            if(sender is LockedPointRedrawable lockedPoint)
            {
                // Example: drag starts at (100,200) and the node is now at (103,198), so every
                // point node shifts by (3,-2) and the next step is measured from (103,198).
                var diff = lockedPoint.CenterUtm - _originalLockedNodeLocation;
                _originalLockedNodeLocation = lockedPoint.CenterUtm;

                moveUnlockedNodes(diff);
            }

            ElementMouseMove?.Invoke(sender, e);
        }

        private void elementMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only point nodes are selected and forwarded; clicks on segments and on nodes failing
            // IsPointNode stop here.
            if(sender is RedrawableElement redrawableElement && IsPointNode(redrawableElement))
            {
                var point = sender as RedrawableElement;
                setSelectedPoint(Elements.IndexOf(point));

                if (sender is LockedPointRedrawable lockedPoint)
                    _originalLockedNodeLocation = lockedPoint.CenterUtm;

                ElementMouseDown?.Invoke(sender, e);
            }
        }

        private void elementMouseUp(object sender, MouseButtonEventArgs e)
            => ElementMouseUp?.Invoke(sender, e);

        /// <summary>
        /// Builds a midpoint between two point nodes; clicking it runs splitLine. Either anchor
        /// failing IsPointNode throws ArgumentException.
        /// </summary>
        private PointWithAnchorsRedrawable generatePseudoPoint(RedrawableElement a, RedrawableElement b)
        {
            if(!IsPointNode(a))
                throw new ArgumentException(nameof(a));

            if (!IsPointNode(b))
                throw new ArgumentException(nameof(b));

            var midPoint = new PointWithAnchorsRedrawable(a, b)
            {
                FillColor = PseudoPointsFill,
                BorderColor = PseudoPointsBorder
            };

            midPoint.PreviewMouseDown += splitLine;
            midPoint.MouseDown += elementMouseDown;
            midPoint.MouseUp += elementMouseUp;
            midPoint.MouseMove += elementMouseMove;

            return midPoint;
        }

        private LineWithAnchorsRedrawable generateLineSegment(RedrawableElement a, RedrawableElement b, bool isArrow = false)
        {
            if (!IsPointNode(a))
                throw new ArgumentException(nameof(a));

            if (!IsPointNode(b))
                throw new ArgumentException(nameof(b));

            // Segments get mouse down and up but no move handler.
            var lineSegment = new LineWithAnchorsRedrawable(a, b)
                {
                    BorderColor = LineColor,
                    FillColor = LineColor,
                    IsArrow = isArrow
                };

            lineSegment.MouseDown += elementMouseDown;
            lineSegment.MouseUp += elementMouseUp;
            return lineSegment;
        }

        /// <summary>
        /// Turns a clicked midpoint into a real node. For example, clicking mid01 between P0 and P1
        /// keeps segment01 but ends it at the new node N, and adds segment N1, mid N1 and mid 0N.
        /// </summary>
        private void splitLine(object sender, MouseButtonEventArgs args)
        {
            if (sender is not PointWithAnchorsRedrawable point) 
                return;

            var missingPointIndex = Elements.IndexOf(point);
            if (missingPointIndex <= -1)
            {
                Telemetry.Error("Unable to find point in existing elements", ("midPointName", point.Name));
                return;
            }

            // The segment being split is the one ending at the midpoint's PointB; SingleOrDefault
            // throws if several segments end there.
            var lineToStart =
                Elements.SingleOrDefault(e => e is LineWithAnchorsRedrawable line && line.PointB == point.PointB) as
                    LineWithAnchorsRedrawable;
            if (lineToStart == null)
            {
                Telemetry.Error("Unable to find line to remove", ("midPointName", point.Name));
                return;
            }

            // IsDraggable is set before the midpoints and segment below are generated, because
            // those calls reject a node that fails IsPointNode. Removing splitLine stops later
            // clicks from splitting it again.
            point.FillColor = RealPointsFill;
            point.BorderColor = RealPointsBorder;
            point.IsDraggable = true;
            point.PreviewMouseDown -= splitLine;
            point.MouseRightButtonDown += rightButtonDown;
            point.PropertyChanging += point_PropertyChanging;
            // Inserts the coordinate just before the one at PointB. IndexOf matches by value, so
            // with duplicate coordinates the first match wins.
            UTMPoints.Insert(UTMPoints.IndexOf(point.PointB.CenterUtm), point.CenterUtm);

            // The new midpoint goes in front of the converted node, which moves to
            // missingPointIndex + 1 and is selected at that index before the next two inserts
            // shift it again.
            Elements.Insert(missingPointIndex, generatePseudoPoint(point.PointA, point));
            setSelectedPoint(missingPointIndex + 1);
            Elements.Insert(missingPointIndex, generatePseudoPoint(point, point.PointB));
            Elements.Insert(missingPointIndex, generateLineSegment(point, point.PointB, LineType == RedrawableLineTypes.DraftNode || LineType == RedrawableLineTypes.SurveyNode));

            // The original segment now ends at the new node.
            lineToStart.PointB = point;
            lineToStart.Redraw();
        }


        private void rightButtonDown(object sender, MouseButtonEventArgs args)
        {
            if (sender is RedrawableElement point && IsPointNode(point))
                removePoint(point);
        }

        /// <summary>
        /// Removes a point node with its outgoing segment and midpoint, then joins its neighbours.
        /// Throws on null collections or a node that fails IsPointNode.
        /// </summary>
        private void removePoint(RedrawableElement point)
        {
            if (UTMPoints == null)
                throw new ArgumentNullException(nameof(UTMPoints));

            if (Elements == null)
                throw new ArgumentNullException(nameof(Elements));

            if (!IsPointNode(point))
                throw new ArgumentException(nameof(point));

            // A line keeps at least two points; removal is refused with a beep.
            if (UTMPoints.Count == 2)
            {
                Beeper.Beep(800, 200);
                return;
            }

            // The four neighbours: the segment and midpoint leaving the point, then the pair
            // arriving at it. Midpoint lookups skip draggable, already split nodes, and
            // SingleOrDefault throws if more than one element matches.
            var lineToPointDest =
                Elements.SingleOrDefault(e => e is LineWithAnchorsRedrawable line && line.PointA == point) as
                    LineWithAnchorsRedrawable;
            var pseudoPointToPointDest =
                Elements.SingleOrDefault(e => e.IsDraggable == false && e is PointWithAnchorsRedrawable ed && ed.PointA == point) as 
                    PointWithAnchorsRedrawable;

            var lineFromPointSource =
                Elements.SingleOrDefault(e => e is LineWithAnchorsRedrawable line && line.PointB == point) as
                    LineWithAnchorsRedrawable;
            var pseudoPointFromPointSource =
                Elements.SingleOrDefault(e => !e.IsDraggable && e is PointWithAnchorsRedrawable ed && ed.PointB == point) as
                    PointWithAnchorsRedrawable;

            // The previous node is selected afterwards. Only the first point has none, so the
            // following node is taken instead.
            var nextSelectedNode = getNextPointRedrawable(forward: false, selectedPoint: point);
            if (nextSelectedNode == null)
            {
                var secondNode = getNextPointRedrawable(forward: true, selectedPoint: point);
                // Removing a locked first node rebuilds the second node as a locked node, so the
                // line still starts with one.
                if (point is LockedPointRedrawable)
                {
                    secondNode.PropertyChanging -= point_PropertyChanging;
                    Elements.Remove(secondNode);
                    UTMPoints.Remove(secondNode.CenterUtm);

                    // Index 0 makes generateRealPoint build a LockedPointRedrawable when
                    // UseLockedNode is set; otherwise the cast yields null.
                    var newImmovableMiddleNode = generateRealPoint(secondNode.CenterUtm, 0) as LockedPointRedrawable;
                    // The coordinate goes back to UTMPoints index 1, still after the first point,
                    // which is removed only further down.
                    const int secondElementIndex = 1;
                    Elements.Insert(secondElementIndex, newImmovableMiddleNode);
                    UTMPoints.Insert(secondElementIndex, newImmovableMiddleNode.CenterUtm);

                    var lineAfterSecondNode =
                        Elements.FirstOrDefault(e => e is LineWithAnchorsRedrawable line && line.PointA == secondNode) as
                            LineWithAnchorsRedrawable;
                    var pointAfterSecondNode =
                        Elements.FirstOrDefault(e =>
                            e is PointWithAnchorsRedrawable anchorPoint && anchorPoint.PointA == secondNode) as
                            PointWithAnchorsRedrawable;

                    // The second node's outgoing segment and midpoint are re-anchored to the
                    // replacement. The segment into it leaves the removed point and is deleted
                    // below.
                    lineAfterSecondNode!.PointA = newImmovableMiddleNode;
                    pointAfterSecondNode!.PointA = newImmovableMiddleNode; 

                    nextSelectedNode = newImmovableMiddleNode;
                }
                else
                    nextSelectedNode = secondNode;
            }

            var missingPointIndex = UTMPoints.IndexOf(point.CenterUtm);
            // The last point has nothing leaving it, so the segment and midpoint arriving at it
            // are the ones removed.
            if (missingPointIndex == UTMPoints.Count - 1)
            {
                lineToPointDest = lineFromPointSource;
                pseudoPointToPointDest = pseudoPointFromPointSource;
            }

            // The point needs something to remove after it, and a point in the middle also needs
            // the pair before it to join; otherwise the error is logged and nothing changes.
            if (lineToPointDest == null || pseudoPointToPointDest == null || ((lineFromPointSource == null || pseudoPointFromPointSource == null) && missingPointIndex != 0 && missingPointIndex != UTMPoints.Count - 1))
            {
                Telemetry.Error("Unable to remove point", ("pointName", point.Name));
                return;
            }

            UTMPoints.Remove(point.CenterUtm);
            Elements.Remove(point);
            point.PropertyChanging -= point_PropertyChanging;

            if (pseudoPointFromPointSource != null)
                pseudoPointFromPointSource.PropertyChanging -= point_PropertyChanging;

            Elements.Remove(lineToPointDest);
            Elements.Remove(pseudoPointToPointDest);

            // For a middle point, e.g. removing P1 from P0,P1,P2: segment12 and mid12 go, while
            // segment01 and mid01 are stretched to end at P2.
            if (lineFromPointSource != null && pseudoPointFromPointSource != null)
            {
                lineFromPointSource.PointB = lineToPointDest.PointB;
                pseudoPointFromPointSource.PointB = pseudoPointToPointDest.PointB;

                lineFromPointSource.Redraw();
                pseudoPointFromPointSource.Redraw();
            }


            var indexOfSelected = Elements.IndexOf(nextSelectedNode);
            setSelectedPoint(indexOfSelected);
        }

        /// <summary>
        /// Copies a dragged node's new position into UTMPoints by finding its old coordinate by
        /// value; the first equal coordinate is replaced. Other property changes are ignored.
        /// </summary>
        private void point_PropertyChanging(string propertyName, object oldVal, object newVal)
        {
            if (propertyName != nameof(RedrawableElement.CenterUtm))
                return;
            
            var index = UTMPoints.IndexOf((Point)oldVal);
            if (index == -1)
            {
                Telemetry.Error("Unable to find point to update");
                return;
            }

            UTMPoints[index] = (Point) newVal;
        }
        
        private void points_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) { }

        /// <summary>
        /// Shifts every PointRedrawable element by the same vector and redraws it, each change
        /// passing through point_PropertyChanging into UTMPoints.
        /// </summary>
        private void moveUnlockedNodes(Vector move)
        {
            foreach(var n in Elements.Where(e=>e is PointRedrawable).Cast<PointRedrawable>())
            {
                n.CenterUtm += move;
                n.Redraw();
            }
        }

        /// <summary>
        /// A point node is a PointRedrawable or LockedPointRedrawable that is also draggable.
        /// </summary>
        public static bool IsPointNode(RedrawableElement node)
        {
            if((node is PointRedrawable || node is LockedPointRedrawable) && node.IsDraggable)
                return true;
            return false;
        }

        /// <summary>
        /// On a new UTMPoints collection, moves the CollectionChanged subscription from the old
        /// list to the new one and rebuilds Elements from the new values. A null new collection
        /// leaves Elements empty. AllowSplitting changes carry bools, which match neither pattern,
        /// so that rebuild happens in its setter.
        /// </summary>
        private void propertyChangingHandler(string propertyName, object oldVal, object newVal)
        {
            switch (propertyName)
            {
                case nameof(UTMPoints):
                case nameof(AllowSplitting):
                    if (oldVal is ObservableCollection<Point> oldPoints)
                    {
                        oldPoints.CollectionChanged -= points_CollectionChanged;
                        Elements.Clear();
                    }
                    if (newVal is ObservableCollection<Point> newPoints)
                    {
                        newPoints.CollectionChanged += points_CollectionChanged;
                        Elements.Clear();
                        Elements.AddAll(GenerateLine(newPoints));
                    }
                    break;
            }
        }
    }
}
