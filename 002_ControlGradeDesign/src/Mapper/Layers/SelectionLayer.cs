/*
 * A map overlay that draws one or more selection outlines as closed, unfilled figures in a single
 * geometry. A solid white back path and a black dashed front path share that geometry, and a 500
 * ms timer shifts the dashes. Real-world points are projected through a CoordConverter that is
 * rebuilt when the view or heading changes and on resize, using the heading captured at the last
 * rebuild. UpHeading must be set before ViewCoordinatesReal. The first selection replaces the
 * outer list; later selections are appended to it and redrawn explicitly.
 */
using Mapper.HelperCode;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Mapper.Layers
{
    public class SelectionLayer : Grid, IMapperLayer
    {
        private CoordConverter _coordConverter;
        private readonly DispatcherTimer _timer;

        private List<List<Point>> _selectionCoordinatesReal;
        private readonly Path _path = new Path();
        private readonly Path _pathBack = new Path();
        private readonly StreamGeometry _geometry = new StreamGeometry();

        private Rect _viewCoordinatesReal = Rect.Empty;
        private double _converterUpHeading;


        public SelectionLayer(string name)
        {
            Name = name;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

            // The offset swaps between 4 and 0 on each tick, shifting the 4-on, 4-off pattern by
            // one dash.
            _timer.Tick += (s, e) => _path.StrokeDashOffset = _path.StrokeDashOffset == 4 ? 0 : 4;

            var line = new DoubleCollection();
            line.Add(4.0);
            line.Add(4.0);

            _path.Stroke = Brushes.Black;
            _path.StrokeThickness = 1;
            _path.StrokeDashArray = line;
            _path.StrokeDashOffset = 4;
            _path.Data = _geometry;
            _pathBack.Stroke = Brushes.White;
            _pathBack.StrokeThickness = 1;
            _pathBack.Data = _geometry;

            Children.Add(_pathBack);
            Children.Add(_path);

            SizeChanged += selectionLayer_SizeChanged;
        }

        void selectionLayer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The converter is rebuilt only if one already exists, using the new size and the
            // heading captured when the view was last set.
            if (_coordConverter != null)
            {
                _coordConverter = new CoordConverter(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), ViewCoordinatesReal, _converterUpHeading);
            }
            updateSelectionLocation();
        }

        public bool SelectionExists
        {
            // This is true as soon as one outline list is present, even if that list holds no
            // points.
            get { return SelectionCoordinatesReal != null && SelectionCoordinatesReal.Count > 0; }
        }

        /// <summary>
        /// Must be set before ViewCoordinatesReal. The converter is rebuilt only when the view
        /// rectangle or the heading changes.
        /// </summary>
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
                    _converterUpHeading = UpHeading;
                    _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
                }
            }
        }

        /// <summary> Selected points in fieldCoordinates (real world coordinates). </summary>
        public List<List<Point>> SelectionCoordinatesReal
        {
            get => _selectionCoordinatesReal;
            set
            {
                if (_selectionCoordinatesReal != value)
                {
                    _selectionCoordinatesReal = value;

                    _timer.Start();

                    updateSelectionLocation();
                }
            }
        }

        public void Add(Rect viewCoordinatesReal, double upHeading, List<Point> selectionCoordinatesReal)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;

            // The first selection goes through the setter, which starts the timer and redraws.
            // Later ones are appended to the existing list, which the setter would not see, so
            // they redraw explicitly.
            if (SelectionCoordinatesReal == null || SelectionCoordinatesReal.Count == 0)
            {
                SelectionCoordinatesReal = new List<List<Point>>
                {
                    selectionCoordinatesReal
                };
            }
            else
            {
                SelectionCoordinatesReal.Add(selectionCoordinatesReal);
                updateSelectionLocation();
            }
        }

        public void Update(Rect viewCoordinatesReal, double upHeading)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            updateSelectionLocation();
        }

        public void Update(Rect viewCoordinatesReal, double upHeading, List<List<Point>> selectionCoordinatesReal)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            SelectionCoordinatesReal = selectionCoordinatesReal;
        }

        private void updateSelectionLocation()
        {
            // An empty outer list draws nothing, but every inner list must hold at least one point
            // because the first one is read as the figure start.
            if (_coordConverter == null || SelectionCoordinatesReal == null)
            {
                return;
            }

            // Draw var _paths using the pixel coordinates.
            using (StreamGeometryContext gc = _geometry.Open())
            {
                foreach (var pointarray in SelectionCoordinatesReal)
                {
                    var pixelCoordinates = new List<Point>();

                    foreach (var point in pointarray)
                    {
                        pixelCoordinates.Add(_coordConverter.RealToPixel_Point(point));
                    }
                    // Not filled and closed: each outline is joined back to its first point and
                    // drawn without a fill.
                    gc.BeginFigure(pixelCoordinates[0], false, true);
                    gc.PolyLineTo(pixelCoordinates, true, true);
                }
            }

            InvalidateVisual();
        }
    }
}
