/*
 * A map layer that draws many polylines given in real-world coordinates. Each line is projected to
 * pixels through a CoordConverter built from the layer size, the view rectangle and the heading.
 * It is then thinned with Douglas-Peucker at a one-pixel tolerance and written into one
 * StreamGeometry. The geometry is frozen after each build, so the next redraw allocates a new one
 * and reattaches it to the path. Colour and thickness changes replace the stroke brush with a new
 * frozen one. Envelope gives the bounding box of all stored points in real-world coordinates.
 */
using Mapper.HelperCode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mapper.Layers
{
    /// <summary>
    /// This is the vector layer.
    /// </summary>
    public class VectorLayer : Grid, IMapperLayer
    {
        private CoordConverter _coordConverter;
        /// <summary>
        /// This field is not readonly because a frozen geometry is replaced on the next redraw.
        /// </summary>
        private StreamGeometry _geometry = new StreamGeometry();
        private Color _pathColor = Colors.Black;
        private double _strokeThickness = 1;
        private readonly Path _path = new Path();

        private List<List<Point>> _drawPathCoordinatesReal;

        private Rect _viewCoordinatesReal = Rect.Empty;
        private double _converterUpHeading;


        public VectorLayer(string name)
        {
            LayerName = name;

            _path.Stroke = new SolidColorBrush(_pathColor);
            _path.StrokeThickness = _strokeThickness;
            _path.Data = _geometry;

            Children.Add(_path);

            SizeChanged += vectorLayer_SizeChanged;
        }

        void vectorLayer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_coordConverter != null)
            {
                // On resize this uses the current UpHeading, not the heading captured when the
                // view was last set.
                _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
            }
            updateDrawPathLocation();
        }

        public Rect Envelope
        {
            get
            {
                // For points (2,5) and (8,1) the result is Rect(2,1,6,4): x and y are the
                // minimums, and width and height are the spans.
                if (DrawPathCoordinatesReal != null && DrawPathCoordinatesReal.Count > 0)
                {
                    var minX = double.MaxValue;
                    var minY = double.MaxValue;
                    var maxX = double.MinValue;
                    var maxY = double.MinValue;

                    for (int i = 0; i < DrawPathCoordinatesReal.Count; i++)
                    {
                        for (int ix = 0; ix < DrawPathCoordinatesReal[i].Count; ix++)
                        {
                            var cord = DrawPathCoordinatesReal[i];
                            minX = Math.Min(minX, cord[ix].X);
                            minY = Math.Min(minY, cord[ix].Y);
                            maxX = Math.Max(maxX, cord[ix].X);
                            maxY = Math.Max(maxY, cord[ix].Y);
                        }
                    }

                    return new Rect(minX, minY, maxX - minX, maxY - minY);
                }

                return Rect.Empty;
            }
        }

        public string LayerName { get; set; }

        public double UpHeading { get; set; }

        /// <summary> View coordinates in real world coordinates (not pixels). </summary>
        public Rect ViewCoordinatesReal
        {
            get { return _viewCoordinatesReal; }
            set
            {
                if (_viewCoordinatesReal != value || _converterUpHeading != UpHeading)
                {
                    _viewCoordinatesReal = value;
                    // The converter, built from the current size and heading, is replaced only
                    // when the view rectangle or heading changes.
                    _converterUpHeading = UpHeading;
                    // The current size and heading are captured here, and the converter is
                    // replaced only when the rectangle or heading differs.
                    _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
                }
            }
        }

        /// <summary>
        /// These draw coordinates are x/y fieldCoordinates in real world coordinates.
        /// </summary>
        public List<List<Point>> DrawPathCoordinatesReal
        {
            get => _drawPathCoordinatesReal;
            set
            {
                // This is a reference comparison. Adding to the same list is followed by an
                // explicit redraw in Add.
                if (_drawPathCoordinatesReal != value)
                {
                    _drawPathCoordinatesReal = value;

                    updateDrawPathLocation();
                }
            }
        }

        public Color PathColor
        {
            get => _pathColor;
            set
            {
                _pathColor = value;
                // Each colour change creates a new brush and freezes it. The current thickness is
                // also reapplied, which lets Update pass a thickness through this setter.
                _path.Stroke = new SolidColorBrush(_pathColor);
                _path.StrokeThickness = _strokeThickness;
                _path.Stroke.Freeze();
            }
        }

        public double PathThickness
        {
            get => _strokeThickness;
            set
            {
                _strokeThickness = value;
                // This rebuilds the frozen brush just as PathColor does, so either setter leaves
                // the stroke and thickness consistent.
                _path.Stroke = new SolidColorBrush(_pathColor);
                _path.StrokeThickness = _strokeThickness;
                _path.Stroke.Freeze();
            }
        }

        public void Add(Rect viewCoordinatesReal, double upHeading, List<Point> drawPathCoordinatesReal)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;

            // The first line goes through the setter, which redraws. Later lines are appended to
            // the existing list and redrawn directly.
            if (DrawPathCoordinatesReal == null || DrawPathCoordinatesReal.Count == 0)
            {
                DrawPathCoordinatesReal = new List<List<Point>> { drawPathCoordinatesReal };
            }
            else
            {
                DrawPathCoordinatesReal.Add(drawPathCoordinatesReal);
                updateDrawPathLocation();
            }
        }

        public void Update(Rect viewCoordinatesReal, double upHeading)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            updateDrawPathLocation();
        }

        public void Update(Rect viewCoordinatesReal
            , double upHeading
            , List<List<Point>> drawPathCoordinatesReal
            , Color color)
        {
            PathColor = color;
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            DrawPathCoordinatesReal = drawPathCoordinatesReal;
        }

        public void Update(Rect viewCoordinatesReal
            , double upHeading
            , List<List<Point>> drawPathCoordinatesReal
            , Color color
            , double thickness)
        {
            // The thickness is stored in the field only. The PathColor setter on the next line
            // applies it to the path together with the colour.
            _strokeThickness = thickness;
            PathColor = color;
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            DrawPathCoordinatesReal = drawPathCoordinatesReal;
        }

        private void updateDrawPathLocation()
        {
            if (_coordConverter == null || DrawPathCoordinatesReal == null)
            {
                return;
            }

            // A frozen geometry is read-only and cannot be reopened, so after the first draw each
            // redraw starts a new geometry and points the path at it.
            if (_geometry.IsFrozen)
            {
                _geometry = new StreamGeometry();
                _path.Data = _geometry;
            }

            // Draw var _paths using the pixel coordinates.
            using (StreamGeometryContext gc = _geometry.Open())
            {
                foreach (var pointarray in DrawPathCoordinatesReal)
                {
                    var pixelCoordinates = new List<Point>();

                    foreach (var point in pointarray)
                    {
                        pixelCoordinates.Add(_coordConverter.RealToPixel_Point(point));
                    }

                    // Simplification runs after projection, so the tolerance of 1 is measured in
                    // pixels and the amount of thinning follows the zoom level.
                    var reducedCoordinates = Shapes2DHelper.LineSimplifier.DouglasPeuckerReduction(pixelCoordinates, 1);

                    // These lines are open and unfilled. Each list must still hold at least one
                    // point after reduction because the first one is read.
                    gc.BeginFigure(reducedCoordinates[0], false, false);
                    gc.PolyLineTo(reducedCoordinates, true, true);
                }

            }
            // Freezing marks the finished geometry read-only, which is why the check above
            // replaces it before the next build.
            _geometry.Freeze();
            InvalidateVisual();
        }
    }
}
