/*
 * A Grid layer that draws AB lines and, on request, two dashed lines running parallel to the AB
 * line on either side. Four stacked paths share two StreamGeometry objects: a faint wide white
 * stroke sits under a thin black stroke for the lines, and a dashed white stroke sits under a
 * dashed red stroke for the offsets. Setting ViewCoordinatesReal rebuilds the CoordConverter using
 * the current size and UpHeading, so the heading has to be set first, as both Update overloads do.
 * updateABLines draws nothing until a converter exists and ABParameters has a non-null Key.
 * Resizing, toggling offsets and setting ABParameters all trigger a redraw.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mapper.Layers
{
    public class ABLinesLayer : System.Windows.Controls.Grid, IMapperLayer
    {
        public string LayerName { get; set; } = string.Empty;


        Rect _viewCoordinatesReal = Rect.Empty;
        Mapper.HelperCode.CoordConverter _coordConverter;

        Rect _aOICoordinatesReal = Rect.Empty;
        /// <summary>
        /// An empty list stands for no explicit boundary.
        /// </summary>
        List<Point> _boundaryCoordinatesReal = new List<Point>();

        public ABLinesLayer(string name)
        {
            LayerName = name;
            // The black path and the white back path share one geometry, so a single rebuild
            // updates both.
            _path.Stroke = Brushes.Black;
            _path.StrokeThickness = 1;
            _path.Opacity = 0.7;
            _path.Data = _geometry;

            _pathBack.Stroke = Brushes.White;
            _pathBack.Opacity = 0.2;
            _pathBack.StrokeThickness = 3;
            _pathBack.Data = _geometry;

            // WPF dash lengths are multiples of the stroke thickness. This pattern gives a 1-pixel
            // dash with a 10-pixel gap on the red path, and 3 and 30 pixels on the white path.
            var dashArry = new DoubleCollection(new double[] { 1, 10 });

            _pathOffset.Stroke = Brushes.Red;
            _pathOffset.Opacity = 0.9;
            _pathOffset.StrokeThickness = 1;
            _pathOffset.StrokeDashArray = dashArry;
            _pathOffset.StrokeDashOffset = 0;
            _pathOffset.Data = _geometryOffsets;

            _pathOffsetBack.Stroke = Brushes.White;
            _pathOffsetBack.Opacity = 0.2;
            _pathOffsetBack.StrokeThickness = 3;
            _pathOffsetBack.StrokeDashArray = dashArry;
            _pathOffsetBack.StrokeDashOffset = 0;
            _pathOffsetBack.Data = _geometryOffsets;

            // Children added later draw on top, so each white back path sits beneath its colored
            // path.
            this.Children.Add(_pathOffsetBack);
            this.Children.Add(_pathOffset);
            this.Children.Add(_pathBack);
            this.Children.Add(_path);

            this.SizeChanged += aBLinesLayer_SizeChanged;
        }

        private void aBLinesLayer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The converter is only rebuilt here once a view has been set. Before that,
            // updateABLines returns without drawing.
            if (_coordConverter != null)
                _coordConverter = new Mapper.HelperCode.CoordConverter(new Rect(0, 0, this.ActualWidth, this.ActualHeight), ViewCoordinatesReal, UpHeading);
            updateABLines();
        }

        bool _showABLineOffsets = false;
        public bool ShowABLineOffsets
        {
            get
            {
                return _showABLineOffsets;
            }
            set
            {
                // Changing the flag redraws immediately, which adds or clears the offset geometry.
                _showABLineOffsets = value;
                updateABLines();
            }
        }

        /// <summary>
        /// Setting this alone does not rebuild the converter. The new heading takes effect on the
        /// next ViewCoordinatesReal set or resize.
        /// </summary>
        public double UpHeading { get; set; }


        Path _path = new Path();
        Path _pathBack = new Path();
        Path _pathOffset = new Path();
        Path _pathOffsetBack = new Path();

        StreamGeometry _geometry = new StreamGeometry();
        StreamGeometry _geometryOffsets = new StreamGeometry();

        public Rect ViewCoordinatesReal
        {
            get
            { return _viewCoordinatesReal; }
            set
            {
                if (_viewCoordinatesReal != value)
                {
                    _viewCoordinatesReal = value;
                }
                // The converter is rebuilt even when the rectangle is unchanged, so a new
                // UpHeading is picked up. This setter does not redraw.
                _coordConverter = new Mapper.HelperCode.CoordConverter(new Rect(0, 0, this.ActualWidth, this.ActualHeight), ViewCoordinatesReal, UpHeading);

            }
        }

        public Rect AOICoordinatesReal
        {
            get
            {
                return _aOICoordinatesReal;
            }
            set
            {
                if (_aOICoordinatesReal != value)
                {
                    _aOICoordinatesReal = value;
                    // Changing the AOI resets the boundary, so the getter falls back to the new
                    // AOI rectangle.
                    _boundaryCoordinatesReal = new();
                }
            }
        }

        public List<Point> BoundaryCoordinatesReal
        {
            get
            {
                // An empty list means no boundary is set. It falls back to the AOI rectangle, which
                // is cached, or to the current view when there is no AOI.
                if (_boundaryCoordinatesReal.Count == 0)
                {
                    if (AOICoordinatesReal != Rect.Empty)
                    {
                        _boundaryCoordinatesReal = new List<Point>() 
                        { 
                            new Point(AOICoordinatesReal.X, AOICoordinatesReal.Y), 
                            new Point(AOICoordinatesReal.X, AOICoordinatesReal.Y + AOICoordinatesReal.Height), 
                            new Point(AOICoordinatesReal.X+ AOICoordinatesReal.Width, AOICoordinatesReal.Y + AOICoordinatesReal.Height), 
                            new Point(AOICoordinatesReal.X + AOICoordinatesReal.Width, AOICoordinatesReal.Y) 
                        };
                    }
                    else
                    {
                        return new List<Point>()
                        {
                            new Point(ViewCoordinatesReal.X, ViewCoordinatesReal.Y),
                            new Point(ViewCoordinatesReal.X, ViewCoordinatesReal.Y + ViewCoordinatesReal.Height),
                            new Point(ViewCoordinatesReal.X + ViewCoordinatesReal.Width, ViewCoordinatesReal.Y + ViewCoordinatesReal.Height),
                            new Point(ViewCoordinatesReal.X + ViewCoordinatesReal.Width, ViewCoordinatesReal.Y)
                        };
                    }
                }
                return _boundaryCoordinatesReal;
            }
            set
            {
                // Assigning an empty list brings back the AOI or view fallback.
                if (_boundaryCoordinatesReal != value)
                {
                    _boundaryCoordinatesReal = value;
                }
            }
        }

        KeyValuePair<Point[], double> _aBParameters;
        /// <summary>
        /// Key holds the AB points, and the offset math reads its first two. Value is used as the
        /// spacing between adjacent lines in real units.
        /// </summary>
        public KeyValuePair<Point[], double> ABParameters
        {
            get
            {
                return _aBParameters;
            }
            set
            {
                _aBParameters = value;
                updateABLines();
            }
        }

        public void Update(System.Windows.Rect viewCoordinatesReal, double upHeading)
        {
            // The heading is set before the view so that the ViewCoordinatesReal setter builds the
            // converter with it.
            this.UpHeading = upHeading;
            this.ViewCoordinatesReal = viewCoordinatesReal;
            updateABLines();
        }

        public void Update(System.Windows.Rect viewCoordinatesReal, KeyValuePair<Point[], double> aBParameters, double upHeading)
        {
            this.UpHeading = upHeading;
            this.ViewCoordinatesReal = viewCoordinatesReal;
            // The redraw comes from the ABParameters setter, so no explicit call to updateABLines
            // is needed.
            this.ABParameters = aBParameters;
        }

        private void updateABLines()
        {
            if (_coordConverter == null)
                return;

            if (this.ABParameters.Key == null)
                return;

            //get all the possible AB lines defined in our bounds.
            var linesWithingAoi = MapLib.AbLines.GetAbLinesFromAbLinesDefinition(ABParameters, AOICoordinatesReal);

            // Both geometries are rebuilt from scratch on every call.
            using (StreamGeometryContext ctx = _geometry.Open())
            {
                _geometry.Clear();

                foreach (var line in linesWithingAoi)
                {
                    List<Point> PixelLine = new();

                    //only work if we get two points from the call above
                    if (line.Count > 1)
                    {
                        foreach (var point in line)
                        {
                            PixelLine.Add(_coordConverter.RealToPixel_Point(point));
                        }

                        // Only the first two converted points of each line are drawn, even when a
                        // line has more.
                        ctx.BeginFigure(PixelLine[0], false, true);
                        ctx.LineTo(PixelLine[1], true, true);
                    }
                }
            }


            using (StreamGeometryContext ctx = _geometryOffsets.Open())
            {
                _geometryOffsets.Clear();

                if (ShowABLineOffsets == true)
                {
                    // This is the AB line written as y = slope*x + yIntercept, taken from the
                    // first two Key points.
                    var slope = (ABParameters.Key[1].Y - ABParameters.Key[0].Y) / (ABParameters.Key[1].X - ABParameters.Key[0].X);
                    var yIntercept = ABParameters.Key[0].Y - slope * ABParameters.Key[0].X;
                    var ortho = Math.Sqrt(ABParameters.Value * ABParameters.Value * (slope * slope + 1));

                    // Both ends are taken at the left and right edges of the view, shifted up by
                    // half of ortho.
                    var leftEndY = slope * ViewCoordinatesReal.X + yIntercept + ortho / 2;
                    var rightEndY = slope * (ViewCoordinatesReal.X + ViewCoordinatesReal.Width) + yIntercept + ortho / 2;

                    // Subtracting the full ortho puts the second line half of ortho below the AB
                    // line.
                    var leftEndYLess1 = leftEndY - ortho;
                    var rightEndYLess1 = rightEndY - ortho;

                    // The segment is clipped to the boundary polygon, and it is drawn only when
                    // exactly two intersection points come back.
                    var clip = Shapes2DHelper.PolygonMath.PointsWhereLineIntersectsPolygon(new Point(ViewCoordinatesReal.X, leftEndY), new Point(ViewCoordinatesReal.X + ViewCoordinatesReal.Width, rightEndY), BoundaryCoordinatesReal);

                    //The offset line above the AB line
                    if (clip.Count == 2)
                    {
                        ctx.BeginFigure(_coordConverter.RealToPixel_Point(clip[0]), false, true);
                        ctx.LineTo(_coordConverter.RealToPixel_Point(clip[1]), true, true);
                    }

                    clip = Shapes2DHelper.PolygonMath.PointsWhereLineIntersectsPolygon(new Point(ViewCoordinatesReal.X, leftEndYLess1), new Point(ViewCoordinatesReal.X + ViewCoordinatesReal.Width, rightEndYLess1), BoundaryCoordinatesReal);

                    if (clip.Count == 2)
                    {
                        ctx.BeginFigure(_coordConverter.RealToPixel_Point(clip[0]), false, true);
                        ctx.LineTo(_coordConverter.RealToPixel_Point(clip[1]), true, true);
                    }

                }
            }

            // The layer is invalidated so the rebuilt geometry is rendered.
            this.InvalidateVisual();
        }

    }

}
