/*
 * Generic base for redrawables whose visual is a WPF Shape of type T, adding fill colour, border
 * colour and border thickness. A PropertyChanged handler applies each change to InnerShape when
 * one exists and keeps an internal pen in step. Setting InnerShape also sets the base Shape, which
 * hooks up mouse handling and forwarding of name, tag and opacity.
 */
using System.Windows.Media;
using System.Windows.Shapes;

namespace TrackMap3D.HelperCode
{
    public abstract class ShapeRedrawable<T> : RedrawableElement where T : Shape
    {
        /// <summary>
        /// Static per closed generic type, so each T keeps its own counter for default names such
        /// as shape_0; subclasses may overwrite the name.
        /// </summary>
        private static int _count;
        private T _shape;
        private Color _fillColor = Colors.White;
        private Color _borderColor = Colors.Black;
        private readonly Pen _borderPen = new Pen(new SolidColorBrush(Colors.Black), 2);
        private Brush _fillBrush = new SolidColorBrush(Colors.White);
        private double _borderThickness = 1.5d;
        public ShapeRedrawable()
        {
            Name = "shape_" + _count++;
            PropertyChanged += (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(FillColor):
                        // PropertyChanged fires after the field is stored, so FillColor here
                        // already holds the new colour.
                        _fillBrush = new SolidColorBrush(FillColor);

                        if (InnerShape != null)
                        {
                            InnerShape.Fill = _fillBrush;
                        }
                        break;
                    case nameof(BorderColor):
                        var brush = new SolidColorBrush(BorderColor);
                        // The pen and the visible stroke get the same new brush, so both show the
                        // new border colour.
                        _borderPen.Brush = brush;

                        if (InnerShape != null)
                        {
                            InnerShape.Stroke = brush;
                        }
                        break;
                    case nameof(BorderThickness):
                        _borderPen.Thickness = BorderThickness;

                        if (InnerShape != null)
                        {
                            InnerShape.StrokeThickness = BorderThickness;
                        }
                        break;
                }
            };
        }
        public Color FillColor
        {
            get => _fillColor;
            set
            {
                setValue(ref _fillColor, value);
            }
        }
        public Color BorderColor
        {
            get => _borderColor;
            set
            {
                setValue(ref _borderColor, value);
            }
        }
        public double BorderThickness
        {
            get => _borderThickness;
            set
            {
                setValue(ref _borderThickness, value);
            }
        }

        public T InnerShape
        {
            get => _shape;
            protected set
            {
                setValue(ref _shape, value);
                // InnerShape is stored first, then Shape, whose change handler wires this same
                // object's mouse events.
                Shape = value;
            }
        }



        public override string ToString()
        {
            return Name;
        }
    }
}
