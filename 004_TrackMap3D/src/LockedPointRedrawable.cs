/*
 * Draws a point marker as a Rectangle of WidthInPixels by HeightInPixels, 32 by 32 by default,
 * centred on CenterPixel in a Canvas. Size changes resize the rectangle and redraw it. Redraw
 * doubles the stroke while the element is selected and ShowSelected is on.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TrackMap3D.HelperCode;

namespace TrackMap3D
{
    public class LockedPointRedrawable : ShapeRedrawable<Rectangle>
    {
        /// <summary>
        /// Separate from the base class counter; gives names pt0, pt1 and so on, replacing the base
        /// default.
        /// </summary>
        private static int _count;

        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        private double _pixelWidth = 32d;
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        private double _pixelHeight = 32d;

        public LockedPointRedrawable()
        {
            Name = "pt" + _count++;

            this.PropertyChanged += (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(WidthInPixels):
                        // Runs after the new size is stored, so the rectangle gets the new value
                        // before Redraw repositions it around the centre.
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

            InnerShape = new Rectangle()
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
            if (InnerShape is Rectangle ellipse)
            {
                // Selection is shown only when both IsSelected and ShowSelected are true; the
                // default 1.5 border then becomes 3.
                if (IsSelected && ShowSelected)
                {
                    ellipse.StrokeThickness = BorderThickness * 2;
                }
                else
                {
                    ellipse.StrokeThickness = BorderThickness;
                }
            }

            // Reassigning the UTM centre re-derives CenterPixel through UTMPointToCanvasPoint, so
            // the marker follows the current pixel mapping.
            CenterUtm = CenterUtm;

            // Offsets by half the size so the centre lands on CenterPixel; a centre of (100,60)
            // with 32 by 32 gives left 84 and top 44.
            Canvas.SetLeft(InnerShape, CenterPixel.X - WidthInPixels / 2d);
            Canvas.SetTop(InnerShape, CenterPixel.Y - HeightInPixels / 2d);
        }
    }
}
