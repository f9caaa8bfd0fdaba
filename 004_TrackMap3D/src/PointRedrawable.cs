/*
 * Draws a point marker as an Ellipse centred on CenterPixel in a Canvas, sized by WidthInPixels
 * and HeightInPixels with 32 by 32 as the default. Changing either size updates the ellipse and
 * redraws it. The selected state doubles the border thickness when ShowSelected allows it.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TrackMap3D.HelperCode;

namespace TrackMap3D
{
    public class PointRedrawable : ShapeRedrawable<Ellipse>
    {
        /// <summary>
        /// Has its own counter, independent of the base class and of LockedPointRedrawable, so
        /// names run pt0, pt1 and so on.
        /// </summary>
        private static int _count;

        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        private double _pixelWidth = 32d;
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        private double _pixelHeight = 32d;

        public PointRedrawable()
        {
            Name = "pt" + _count++;

            this.PropertyChanged += (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(WidthInPixels):
                        if (InnerShape != null)
                        {
                            InnerShape.Width = WidthInPixels;
                        }
                        Redraw();
                        break;
                    case nameof(HeightInPixels):
                        if (InnerShape != null)
                        {
                            InnerShape.Height = HeightInPixels;
                        }
                        Redraw();
                        break;
                }
            };

            // The ellipse is created at the end of the constructor, after the size handler is
            // attached, and takes its size and colours from the current property values.
            InnerShape = new Ellipse()
            {
                Fill = new SolidColorBrush(FillColor),
                StrokeThickness = BorderThickness,
                Stroke = new SolidColorBrush(BorderColor),
                Width = WidthInPixels,
                Height = HeightInPixels,
                Tag = Tag,
                Name = Name
            };
        }
        public double WidthInPixels
        {
            get => _pixelWidth;
            set
            {
                setValue(ref _pixelWidth, value);
            }
        }
        public double HeightInPixels
        {
            get => _pixelHeight;
            set
            {
                setValue(ref _pixelHeight, value);
            }
        }

        public override void Redraw()
        {
            if (InnerShape == null)
            {
                throw new InvalidOperationException();
            }
            if (InnerShape is Ellipse ellipse)
            {
                // Selection is shown only when both IsSelected and ShowSelected are true; for
                // example, the default 1.5 border becomes 3.
                if (IsSelected && ShowSelected)
                {
                    ellipse.StrokeThickness = BorderThickness * 2;
                }
                else
                {
                    ellipse.StrokeThickness = BorderThickness;
                }
            }

            // Self-assignment re-runs the CenterUtm setter, which recomputes CenterPixel from the
            // UTM position when a converter is set.
            CenterUtm = CenterUtm;

            // Subtracting half the size centres the ellipse; a 40 by 20 ellipse at (50,50) gets
            // left 30 and top 40.
            Canvas.SetLeft(InnerShape, CenterPixel.X - WidthInPixels / 2d);
            Canvas.SetTop(InnerShape, CenterPixel.Y - HeightInPixels / 2d);
        }
    }
}
