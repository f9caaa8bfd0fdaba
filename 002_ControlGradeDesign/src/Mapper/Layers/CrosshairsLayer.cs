/*
 * A Grid layer that draws a dashed full-width horizontal line and a dashed full-height vertical
 * line through a crosshair point, converted to pixels with a CoordConverter. The converter is only
 * created once ViewCoordinatesReal is set to a new value, and it is rebuilt on resize after that.
 * Because the view setter skips unchanged rectangles, Update also rebuilds the converter so that a
 * heading change is applied. Hit testing is off, so mouse input passes through the layer.
 */
using Mapper.HelperCode;

using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mapper.Layers
{
    public class CrosshairsLayer : System.Windows.Controls.Grid, IMapperLayer
    {
        Rect _viewCoordinatesReal = Rect.Empty;
        CoordConverter _coordConverter;
        Point _crosshairCoordinatesReal;

        public CrosshairsLayer(string name)
        {
            this.Name = name;
            // Dash lengths are multiples of the stroke thickness. The pattern is a 4-pixel dash,
            // then 1 gap, 1 dash and 1 gap.
            DoubleCollection dashArry = new DoubleCollection(new double[] { 4, 1, 1, 1 });
            _path.Stroke = Brushes.Black;
            _path.StrokeThickness = 1;
            _path.StrokeDashArray = dashArry;
            _path.Data = _geometry;

            this.Children.Add(_path);

            this.SizeChanged += crosshairsLayer_SizeChanged;
            // Clipping hides the lines when the crosshair lies outside the layer.
            this.ClipToBounds = true;
            this.IsHitTestVisible = false;
        }

        private void crosshairsLayer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Before any view is set, the converter stays null and updateCrosshairLocation draws
            // nothing.
            if (_coordConverter != null)
                _coordConverter = new CoordConverter(new Rect(0, 0, this.ActualWidth, this.ActualHeight), ViewCoordinatesReal, UpHeading);
            updateCrosshairLocation();
        }

        /// <summary>
        /// This is a plain property. A changed heading only takes effect when the converter is next
        /// rebuilt.
        /// </summary>
        public double UpHeading { get; set; }

        Path _path = new Path();
        StreamGeometry _geometry = new StreamGeometry();

        public Rect ViewCoordinatesReal
        {
            get
            { return _viewCoordinatesReal; }
            set
            {
                // The converter is only rebuilt when the rectangle actually changes.
                if (_viewCoordinatesReal != value)
                {
                    _viewCoordinatesReal = value;
                    _coordConverter = new CoordConverter(new Rect(0, 0, this.ActualWidth, this.ActualHeight), ViewCoordinatesReal, UpHeading);
                }
            }
        }

        public Point CrosshairCoordinatesReal
        {
            get
            {
                return _crosshairCoordinatesReal;
            }

            set
            {
                // Setting the same point again does not redraw.
                if (_crosshairCoordinatesReal != value)
                {
                    _crosshairCoordinatesReal = value;
                    updateCrosshairLocation();
                }
            }
        }

        public void Update(System.Windows.Rect viewCoordinatesReal, Point crosshairCoordinatesReal, double upHeading)
        {
            this.UpHeading = upHeading;
            // The view is set before the crosshair point so the redraw uses the new converter. The
            // converter is rebuilt for the heading and the crosshair is always redrawn here.
            this.ViewCoordinatesReal = viewCoordinatesReal;
            if (_coordConverter != null)
                _coordConverter = new CoordConverter(new Rect(0, 0, this.ActualWidth, this.ActualHeight), ViewCoordinatesReal, UpHeading);
            // Writing the field directly bypasses the setter, so only the single redraw below
            // happens.
            _crosshairCoordinatesReal = crosshairCoordinatesReal;
            updateCrosshairLocation();
        }


        private void updateCrosshairLocation()
        {
            // Nothing is drawn until a view has been set and the converter exists.
            if (_coordConverter == null)
                return;
            Point pt = _coordConverter.RealToPixel_Point(this.CrosshairCoordinatesReal);


            // Opening a StreamGeometry replaces its earlier content, so the old lines are dropped.
            using (StreamGeometryContext ctx = _geometry.Open())
            {
                // Each line is its own figure, spanning the layer's full actual width or height.
                ctx.BeginFigure(new Point(0, pt.Y), true, false);
                ctx.LineTo(new Point(this.ActualWidth, pt.Y), true, true);
                ctx.BeginFigure(new Point(pt.X, 0), true, false);
                ctx.LineTo(new Point(pt.X, this.ActualHeight), true, true);
            }

            this.InvalidateVisual();
        }
    }
}
