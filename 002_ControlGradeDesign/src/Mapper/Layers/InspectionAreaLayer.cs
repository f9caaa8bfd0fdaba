using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Mapper.HelperCode;


namespace Mapper.Layers
{
    /// <summary>
    /// Draws a line around an area on the map like used in Inspection.
    /// Note that this layer will be overlapping with the Layers created in Mapper2.xaml
    /// and these layers all have the same size, thus the layer created here could block
    /// mouse move or hover events.  This layer cannot be SIGNIFICANTLY SMALLER than the bitmap.
    /// </summary>
    public class InspectionAreaLayer : Grid, IMapperLayer
    {
        #region Class wide variable declarations

        /// <summary>Utility object that converts pixel locations to real world locations in meters</summary>
        private CoordConverter _coordConverter;

        /// <summary>
        /// The polygon outline in real-world meters, in drawing order. It is null until assigned.
        /// </summary>
        private List<Point> _inspectionAreaCoordinatesReal;

        /// <summary>Here we store the realworld coords for the points. Realworld meaning meters in Utm zone.</summary>
        private Rect _viewCoordinatesReal = Rect.Empty;


        /// <summary>
        /// A single Path and geometry are reused. Each update reopens the geometry and replaces its
        /// contents, so no new children are added.
        /// </summary>
        private readonly Path _path = new Path();
        private readonly StreamGeometry _geometry = new StreamGeometry();

        #endregion

        public InspectionAreaLayer(string name)
        {
            Name = name;
            // Three units on and three off. Units are multiples of the stroke thickness, so 3 px
            // here.
            DoubleCollection DashedLine = new DoubleCollection(new double[] { 3, 3 });
            _path.Stroke = Brushes.Blue;
            _path.StrokeThickness = 1;
            _path.StrokeDashArray = DashedLine;

            _path.Data = _geometry;
            Children.Add(_path);
            SizeChanged += inspectionAreaLayer_SizeChanged;
        }

        private void inspectionAreaLayer_SizeChanged(object sender, SizeChangedEventArgs e) { updateInspectionArea(); }

        /// <summary>
        /// Which direction is up when displaying the map. This is to enable map rotations.
        /// In otherwords, -1 means the heading north is forward, 0 means the vehicle is heading east, +1 is south, and 2 is west.
        /// Values can also be fractions, and are wrapped into the range or ints are -1 to +2 or in degs, -90 to 270.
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
                    // The converter is built here when the rectangle changes, and rebuilt before
                    // each redraw so later heading and size changes are picked up.
                    _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
                }
            }
        }
        public List<Point> InspectionAreaCoordinatesReal
        {
            get => _inspectionAreaCoordinatesReal;
            set
            {
                _inspectionAreaCoordinatesReal = value;
                updateInspectionArea();
            }
        }

        public void Update(Rect viewCoordinatesReal, List<Point> inspectionAreaCoordinatesReal, double upHeading)
        {
            UpHeading = upHeading;
            // UpHeading is set first, so that the converter built by this setter sees the new
            // heading.
            ViewCoordinatesReal = viewCoordinatesReal;
            InspectionAreaCoordinatesReal = inspectionAreaCoordinatesReal;
        }

        private void updateInspectionArea()
        {
            // Resizes before the first view rectangle is set do nothing.
            if (_coordConverter == null)
                return;
            _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), _viewCoordinatesReal, UpHeading);

            List<Point> inspectionAreaCoordinatesPixel = new List<Point>();

            // Throws if the outline was never assigned once a converter exists, for example on a
            // resize.
            foreach (Point p in InspectionAreaCoordinatesReal)
            {
                inspectionAreaCoordinatesPixel.Add(_coordConverter.RealToPixel_Point(p));
            }

            using (StreamGeometryContext lineGeometryContext = _geometry.Open())
            {
                // The figure is not filled and is closed, so the dashed line returns to the first
                // point. It needs at least one point, or indexing [0] throws.
                lineGeometryContext.BeginFigure(inspectionAreaCoordinatesPixel[0], false, true);
                // The list includes the start point again. The first segment has zero length and
                // draws nothing.
                lineGeometryContext.PolyLineTo(inspectionAreaCoordinatesPixel, true, true);
            }


            InvalidateVisual();
        }

    }
}
