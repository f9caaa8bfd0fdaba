/*
 * Base for interactive map elements drawn on a WPF Canvas, pairing a FrameworkElement with a
 * position kept both in canvas pixels and in UTM coordinates. Two converter delegates keep
 * CenterPixel and CenterUtm in step when either is set. A PropertyChanging handler pushes Tag,
 * Opacity, Name and Visibility onto the shape, and wires its mouse events when a shape is
 * assigned. Subclasses therefore set Shape and implement Redraw. The mouse handlers drag the
 * element by updating CenterPixel, then raise this object's own events with the element as sender.
 */
using CommonLib.HelperCode;
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TrackMap3D.HelperCode
{
    public abstract class RedrawableElement : NotifyPropertyChanged
    {
        #region fields

        /// <summary>
        /// Converts a canvas point to UTM; while it is null, setting CenterPixel leaves CenterUtm
        /// unchanged.
        /// </summary>
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        private Func<Point, Point> _canvasPointToUTMPoint;
        /// <summary>
        /// Inverse converter used by the CenterUtm setter; while it is null, CenterPixel is not
        /// derived.
        /// </summary>
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        private Func<Point, Point> _uTMPointToCanvasPoint;

        private bool _isDraggable, _isSelected;

        private Visibility _visibility;

        private Point _centerPixel, _centerUtm;
        private string _name;
        private object _tag;
        private bool _showSelected = true;


        /// <summary>
        /// Backing field for Shape, shared with subclasses.
        /// </summary>
        protected FrameworkElement _shape_;
        /// <summary>
        /// True only between a mouse-down on a draggable element and the next mouse-up.
        /// </summary>
        private bool _dragging;
        private double _opacityDuringDrag = 1.0d;
        private double _opacity = 1.0d;
        /// <summary>
        /// Offset from the mouse position to CenterPixel, taken at mouse-down, so the element keeps
        /// its grab point while it moves.
        /// </summary>
        private Vector _dragOffset;


        #endregion fields

        #region events

        public event MouseButtonEventHandler PreviewMouseDown, MouseDown, MouseUp;
        public event MouseEventHandler MouseMove, MouseLeave;
        public event MouseButtonEventHandler MouseRightButtonDown;

        #endregion events

        #region methods



        public RedrawableElement()
        {
            // This handler runs on PropertyChanging, before the field is stored, so it must read
            // the incoming value from newVal. The Tag, Opacity, Name and Visibility cases do this,
            // since the property itself still holds the old value at this point.
            this.PropertyChanging += (propertyName, oldVal, newVal) =>
            {
                switch (propertyName)
                {
                    case nameof(Shape):
                        // Wires the incoming shape's mouse events to this element and gives it the
                        // current Opacity, so a shape assigned after Opacity was set still shows
                        // the right value.
                        if (newVal is FrameworkElement shape)
                        {

                            // Preview and right-button events are relayed with this element, not
                            // the shape, as sender.
                            shape.PreviewMouseDown += (s, e) =>
                            {
                                PreviewMouseDown?.Invoke(this, e);
                            };
                            shape.MouseDown += OnMouseDown;
                            shape.MouseUp += OnMouseUp;
                            shape.MouseMove += OnMouseMove;
                            shape.MouseLeave += OnMouseLeave;
                            shape.MouseRightButtonDown += (s, e) =>
                            {
                                MouseRightButtonDown?.Invoke(this, e);
                            };
                           
                            shape.Opacity = Opacity;
                        }
                        break;
                    case nameof(Tag):
                        if (Shape != null)
                        {
                            Shape.Tag = newVal;
                        }
                        break;
                    case nameof(Opacity):
                        if (Shape != null)
                        {
                            Shape.Opacity = (double)newVal;
                        }
                        break;
                    case nameof(Name):
                        if (Shape != null)
                        {
                            Shape.Name = (string)newVal;
                        }
                        break;
                    case nameof(Visibility):
                        if (Shape != null)
                        {
                            Shape.Visibility = (Visibility)newVal;
                        }
                        break;
                }
            };
        }

        #endregion methods

        #region props


        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public Func<Point, Point> CanvasPointToUTMPoint
        {
            get => _canvasPointToUTMPoint;
            set
            {
                setValue(ref _canvasPointToUTMPoint, value);
            }
        }
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public Func<Point, Point> UTMPointToCanvasPoint
        {
            get => _uTMPointToCanvasPoint;
            set
            {
                setValue(ref _uTMPointToCanvasPoint, value);
            }
        }

        public bool IsDraggable
        {
            get => _isDraggable; set
            {
                setValue(ref _isDraggable, value);
                if (!value)
                {
                    _isDraggable = false;
                }
            }
        }
        public bool IsSelected
        {
            get => _isSelected; set
            {
                setValue(ref _isSelected, value);
                // Clearing the selection triggers Redraw so subclasses can drop their selected
                // styling; selecting does not redraw here.
                if (value == false)
                {
                    _isSelected = false;
                    Redraw();
                }
            }
        }
        public bool ShowSelected
        {
            get => _showSelected;
            set
            {
                setValue(ref _showSelected, value);
            }
        }
        public double OpacityDuringDrag
        {
            get => _opacityDuringDrag;
            set
            {
                setValue(ref _opacityDuringDrag, value);
            }
        }
        public double Opacity
        {
            get => _opacity;
            set
            {
                setValue(ref _opacity, value);
            }
        }
        public Visibility Visibility
        {
            get => _visibility;
            set
            {
                setValue(ref _visibility, value);
            }
        }




        public Point CenterPixel
        {
            get => _centerPixel;
            set
            {
                // The UTM position is recomputed only on a real change, and that setValue call
                // raises the CenterUtm notification.
                if (setValue(ref _centerPixel, value))
                {
                    if (CanvasPointToUTMPoint != null)
                    {
                        setValue(ref _centerUtm, CanvasPointToUTMPoint(value), nameof(CenterUtm));
                    }
                }
            }
        }
        public Point CenterUtm
        {
            get => _centerUtm;
            set
            {
                // Unlike CenterPixel, the pixel position is recomputed even when the UTM value is
                // unchanged. Subclasses rely on this by assigning CenterUtm to itself in Redraw to
                // re-derive pixels from the stored UTM position.
                setValue(ref _centerUtm, value);
                if (UTMPointToCanvasPoint != null)
                {
                    setValue(ref _centerPixel, UTMPointToCanvasPoint(value), nameof(CenterPixel));
                }
            }
        }
        public string Name
        {
            get => _name;
            set
            {
                setValue(ref _name, value);
            }
        }
        public object Tag
        {
            get => _tag;
            set
            {
                setValue(ref _tag, value);
            }
        }
        public virtual FrameworkElement Shape
        {
            get
            {
                return _shape_;
            }
            // Assigning a shape runs the PropertyChanging wiring set up in the constructor.
            protected set
            {
                setValue(ref _shape_, value);
            }
        }


        #endregion props

        #region methods

        /// <summary>
        /// Implementations place and style Shape from the current state; this class calls it on
        /// deselection and during drags.
        /// </summary>
        public abstract void Redraw();


        /// <summary>
        /// Starts a drag only for draggable elements. It dims the shape, records the grab offset
        /// relative to the parent Canvas and captures the mouse so moves beyond the shape still
        /// arrive. For example, a centre of (100,50) clicked at (104,47) gives an offset of (-4,3).
        /// The event is marked handled, but MouseDown is still raised.
        /// </summary>
        protected void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsDraggable)
            {
                Shape.Opacity = OpacityDuringDrag;
                _dragging = true;
                //use references in mouse events! do not use innershape use framework element
                _dragOffset = CenterPixel - (e.GetPosition(UIHelper.GetLogicalParent<Canvas>(Shape)));

                Shape.CaptureMouse();
                e.Handled = true;
            }
            MouseDown?.Invoke(this, e);
        }
        /// <summary>
        /// Ends a drag by restoring the normal Opacity and releasing capture; MouseUp fires whether
        /// or not a drag was active.
        /// </summary>
        protected void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragging)
            {
                Shape.Opacity = Opacity;
                _dragging = false;

                Shape.ReleaseMouseCapture();
                e.Handled = true;
            }
            MouseUp?.Invoke(this, e);
        }
        protected void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Each move sets CenterPixel to the mouse position plus the grab offset, which also
            // updates CenterUtm. With an offset of (-4,3), a mouse at (200,80) puts the centre at
            // (196,83). Moves are ignored while the shape has no parent.
            if (_dragging)
            {
                if (Shape.Parent != null)
                {
                    CenterPixel = e.GetPosition(UIHelper.GetLogicalParent<Canvas>(Shape)) + _dragOffset;
                    Redraw();
                    e.Handled = true;
                }
            }
            MouseMove?.Invoke(this, e);
        }
        protected void OnMouseLeave(object sender, MouseEventArgs e)
        {
            MouseLeave?.Invoke(this, e);
        }
        /// <summary>
        /// Makes a string usable as a WPF element name. It prefixes an underscore unless the string
        /// starts with a letter or underscore, then turns every character outside A-Z, a-z, 0-9 and
        /// underscore into an underscore, so "3 a-b" becomes "_3_a_b". A non-ASCII first letter
        /// passes the first check but is then replaced. An empty string throws on the first index.
        /// </summary>
        public static string SanitiseName(string desiredname)
        {
            if (!((desiredname[0] == '_') || char.IsLetter(desiredname[0])))
            {
                desiredname = "_" + desiredname;
            }

            return Regex.Replace(desiredname, @"[^A-Za-z0-9_]", "_");
        }

        #endregion methods

    }
}
