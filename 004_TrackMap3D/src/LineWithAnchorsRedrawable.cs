/*
 * Draws a straight polyline between the canvas centres of two anchor elements, or an arrow when
 * IsArrow is set. It redraws whenever either anchor's CenterPixel changes. The constructor
 * validates the anchors, and assigning PointA or PointB moves the change subscription from the old
 * element to the new one. The line itself is set to be not draggable.
 */
using CommonLib.HelperCode;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using TrackMap3D.HelperCode;

namespace TrackMap3D
{
    public class LineWithAnchorsRedrawable : ShapeRedrawable<Polyline>
    {
        private RedrawableElement _pointA;
        private RedrawableElement _pointB;

        /// <summary>
        /// Setup order matters. The PropertyChanging handler must exist before PointA and PointB
        /// are set so that it subscribes to them. InnerShape must exist before they are set because
        /// Redraw throws without it.
        /// </summary>
        public LineWithAnchorsRedrawable(RedrawableElement a, RedrawableElement b)
        {

            //check arguments
            if (a == null)
            {
                throw new ArgumentNullException(nameof(a));
            }
            if (!MultiPointLineRedrawable.IsPointNode(a))
            {
                throw new ArgumentException(nameof(a));
            }

            if (b == null)
            {
                throw new ArgumentNullException(nameof(b));
            }
            if (!MultiPointLineRedrawable.IsPointNode(b))
            {
                throw new ArgumentException(nameof(b));
            }


            //check init with none draggable !
            this.IsDraggable = false;

            //dynamic redrawing event code
            this.PropertyChanging += (propertyName, oldVal, newVal) =>
            {
                if (new string[] { nameof(PointA), nameof(PointB) }.Contains(propertyName))
                {
                    if (oldVal is RedrawableElement oldPoint)
                    {
                        oldPoint.PropertyChanged -= this.pointAOrB_PropertyChanged;
                    }
                    if (newVal is RedrawableElement newPoint)
                    {
                        newPoint.PropertyChanged += this.pointAOrB_PropertyChanged;
                    }

                    // This runs before the new anchor is stored, so during construction each call
                    // sees a missing anchor and returns. The explicit Redraw after both
                    // assignments draws the line.
                    Redraw();
                }
            };

            //view inicialize
            InnerShape = new Polyline()
            {
                Fill = new SolidColorBrush(FillColor),
                StrokeThickness = BorderThickness,
                Stroke = new SolidColorBrush(BorderColor),
                Tag = Tag,
                Name = Name
            };

            PointA = a;
            PointB = b;
            Redraw();
            // Named last because the name is built from both anchors' names; the base handler
            // copies it onto the Polyline.
            Name = "line_" + PointA.Name + "and" + PointB.Name;
        }

        private void pointAOrB_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the anchor's pixel centre matters here; other property changes are ignored.
            if (e.PropertyName == nameof(CenterPixel))
            {
                Redraw();
            }
        }

        #region props

        public RedrawableElement PointA
        {
            get => _pointA; set
            {
                setValue(ref _pointA, value);
            }
        }
        public RedrawableElement PointB
        {
            get => _pointB; set
            {
                setValue(ref _pointB, value);
            }
        }

        public bool IsArrow { get; set; }
        #endregion Properties

        #region methods
        public override void Redraw()
        {
            // Stops early while an anchor is missing. It also skips drawing when PointA's X or
            // PointB's Y is NaN, leaving the previous points in place.
            if (PointA == null || PointB == null) return;
            if (InnerShape == null)
            {
                throw new InvalidOperationException();
            }
            if (double.IsNaN(PointA.CenterPixel.X) || double.IsNaN(PointB.CenterPixel.Y)) return;
            {
                PointCollection collection = new PointCollection();
                if (IsArrow)
                {
                    // The zero vector rotates to zero, so the tip sits exactly on PointB's centre.
                    // Each wing is a 7-pixel vector rotated 30 degrees either side of the angle
                    // PolyLineUtils computes from PointB and PointA. The polyline returns to the
                    // tip after each wing, giving the points A, tip, wing, tip, wing, tip.
                    var degree = PolyLineUtils.DegreeFromPointToPoint(PointB.CenterPixel, PointA.CenterPixel);
                    var defaultvector = new Vector(0, 0);
                    Point tmp = PointB.CenterPixel
                                + defaultvector.Rotate(degree);
                    collection.Add(PointA.CenterPixel);
                    collection.Add(tmp);

                    double sizeA = 7;

                    collection.Add(tmp + new Vector(0, sizeA).Rotate(degree + 30));
                    collection.Add(tmp);
                    collection.Add(tmp + new Vector(0, sizeA).Rotate(degree - 30));
                    collection.Add(tmp);
                }
                else
                {
                    collection.Add(PointA.CenterPixel);
                    collection.Add(PointB.CenterPixel);
                }
                // A fresh PointCollection replaces the old one on every redraw.
                InnerShape.Points = collection;
                var w = InnerShape.ActualWidth;
                var h = InnerShape.ActualHeight;
            }
        }
        #endregion methods
    }
}
