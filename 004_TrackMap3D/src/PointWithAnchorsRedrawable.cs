/*
 * Places a marker at the midpoint of two anchor elements, computed in UTM coordinates and
 * converted to canvas pixels through the CenterUtm setter. It re-centres whenever either anchor's
 * CenterPixel changes, and swapping an anchor moves that subscription to the new element. If the
 * marker is made draggable, Redraw falls back to plain point behaviour instead of following the
 * anchors.
 */
using CommonLib.HelperCode;
using System;
using System.Linq;
using System.Windows.Controls;
using TrackMap3D.HelperCode;

namespace TrackMap3D
{
    public class PointWithAnchorsRedrawable : PointRedrawable
    {
        private RedrawableElement _pointA;
        private RedrawableElement _pointB;

        /// <summary>
        /// The base constructor has already created the ellipse, so the Redraw calls triggered here
        /// do not hit the missing-shape exception.
        /// </summary>
        public PointWithAnchorsRedrawable(RedrawableElement a, RedrawableElement b)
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

                    // Runs before the new anchor is stored, so during construction these calls
                    // return early; the Redraw after both assignments places the marker.
                    Redraw();
                }
            };

            PointA = a;
            PointB = b;
            Redraw();

            Name = "midpoint_" + PointA.Name + "and" + PointB.Name;

        }

        private void pointAOrB_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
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


        #endregion Properties

        public override void Redraw()
        {
            // A draggable midpoint is positioned by its own centre and ignores the anchors.
            if (IsDraggable)
            {
                base.Redraw();
                return;
            }
            if (PointA == null || PointB == null) return;
            if (InnerShape == null)
            {
                throw new InvalidOperationException();
            }

            if (double.IsNaN(PointA.CenterPixel.X) || double.IsNaN(PointB.CenterPixel.Y)) return;

            // Averages the anchors in UTM; for example, (1000,2000) and (1010,2030) give
            // (1005,2015), and the setter then derives CenterPixel. The base Redraw's selection
            // stroke handling is not applied on this path.
            CenterUtm = ((PointA.CenterUtm.ToVector() + PointB.CenterUtm.ToVector()) / 2).ToPoint();

            Canvas.SetLeft(InnerShape, CenterPixel.X - WidthInPixels / 2d);
            Canvas.SetTop(InnerShape, CenterPixel.Y - HeightInPixels / 2d);

        }
    }


}
