/*
 * A map overlay that draws one measured polyline and reports facts about it in a tooltip.
 * Real-world points are projected to pixels through a CoordConverter built from the layer's size,
 * the view rectangle and the heading. The converter is rebuilt when the view or heading changes
 * and on every resize. The back and front paths share one geometry: a solid yellow line with a
 * light fill, and a blue dashed line whose dashes a timer shifts every half second. Each redraw
 * also rebuilds the tooltip text: distance, the bearing of the last leg, slope when elevations are
 * known, and area when it is positive. Callers must set UpHeading before ViewCoordinatesReal, and
 * Add and Update follow that order.
 */
using CommonLib.HelperCode;
using Mapper.HelperCode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Mapper.Layers
{
	public class MeasurementLayer : Grid, IMapperLayer
	{
		private CoordConverter _coordConverter;
		private readonly DispatcherTimer _timer;
		private readonly ToolTip _toolTip;
		private Func<Point, double?> _getElevation;
		private List<Point> _measurementCoordinatesReal;
		private readonly Path _path = new Path();
		private readonly Path _pathBack = new Path();
		private readonly StreamGeometry _geometry = new StreamGeometry();

		private Rect _viewCoordinatesReal = Rect.Empty;
		private double _converterUpHeading;

		public MeasurementLayer(string name)
		{
			Name = name;
			_timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

			// The offset alternates between 4 and 0 every 500 ms, which moves the 4-on, 4-off dash
			// pattern by one dash so the line appears to march.
			_timer.Tick += (s, e) => _path.StrokeDashOffset = _path.StrokeDashOffset == 4 ? 0 : 4;

			var line = new DoubleCollection();
			line.Add(4.0);
			line.Add(4.0);

			_path.Stroke = Brushes.Blue;
			_path.StrokeThickness = 1;
			_path.StrokeDashArray = line;
			_path.StrokeDashOffset = 4;
			_path.Data = _geometry;
			_pathBack.Stroke = Brushes.Yellow;
			_pathBack.StrokeThickness = 1;
			_pathBack.Data = _geometry;
			// The fill is white at alpha 100 of 255 and shades the area inside the figure. The
			// figure is drawn as filled so that this fill shows.
			_pathBack.Fill = new SolidColorBrush(Color.FromArgb(100, 255, 255, 255));

			// The back path is added first, so the yellow line shows through the gaps in the blue
			// dashes on top of it.
			Children.Add(_pathBack);
			Children.Add(_path);

			_toolTip = new ToolTip();
			ToolTip = _toolTip;
			// No points exist yet, so this call only makes sure the tooltip starts closed.
			setTooltipContent();

			SizeChanged += measurementLayer_SizeChanged;

			// Int32.MaxValue milliseconds keeps the tooltip from timing out in practice.
			ToolTipService.SetShowDuration(_toolTip, Int32.MaxValue);
		}

		void measurementLayer_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Until a view rectangle has been set there is nothing to build the converter from,
			// and the redraw below returns early.
			if (!_viewCoordinatesReal.IsEmpty)
			{
				rebuildCoordConverter();
			}
			updateMeasurementLocation();
		}

		private void setTooltipContent()
		{
			// The bearings read the last two points, so fewer than two points closes the tooltip
			// instead.
			if (MeasurementCoordinatesReal == null || MeasurementCoordinatesReal.Count <= 1)
			{
				_toolTip.IsOpen = false;
				return;
			}

			var sb = new TextBlock();
			var elementTextBlock = new TextBlock();

			var totalDistance = PolyLineUtils.Length(MeasurementCoordinatesReal);
			sb.Text =
				"Distance: " + Units.FormatAsChosenLengthUnits(totalDistance)
				+ Environment.NewLine
				+ "UTM Bearing: " + calculateBearingUTM().ToString("N2") + " degrees"
				+ Environment.NewLine
				+ "LL Bearing: " + calculateBearingLL().ToString("N2") + " degrees";

			// Slope is (start elevation − end elevation) / total length × 100. With a start of
			// 105, an end of 100 and a length of 250 it reads 2.000%. The line appears only when
			// both endpoints have an elevation.
			if (GetElevation != null)
			{
				var elevation = GetElevation(MeasurementCoordinatesReal[0]);
				if (elevation != null)
				{
					double elevationStart = elevation.GetValueOrDefault();
					elevation = GetElevation(MeasurementCoordinatesReal.Last());

					if (elevation != null)
					{
						var elevationEnd = elevation.GetValueOrDefault();
						// This only aliases the same TextBlock, so text is still appended to sb.
						elementTextBlock = sb;
						sb.Text = elementTextBlock.Text
								  + Environment.NewLine
								  + "Slope: "
								  + ((((elevationStart - elevationEnd) / totalDistance) * 100.0).ToString("N3"))
								  + "%";
					}
				}
			}

			// The area line is added only when the computed area is above zero.
			if (calculateArea() > 0)
			{
				elementTextBlock = sb;
				elementTextBlock.Text = elementTextBlock.Text
					+ Environment.NewLine + "Area: "
					+ calculateArea().ToString("N2") + " "
					+ Units.CurrentAreaUnitAbbreviation();
			}

			_toolTip.Content = sb;

			// used to set the tooltip location if one already existed
			_toolTip.IsOpen = false;
			_toolTip.IsOpen = true;
		}

		private double calculateBearingLL()
		{
			// Without a UTM zone string the bearing is NaN, which the N2 format prints as the
			// culture's NaN symbol.
			if (!String.IsNullOrEmpty(UtmZoneNs))
			{
				// Only the final leg, from the second-to-last point to the last, is used, so the
				// bearing describes the last segment rather than the whole line.
				var ll1 = CoordsConvert.ConvertUtmToLl(MeasurementCoordinatesReal[MeasurementCoordinatesReal.Count - 2], UtmZoneNs);
				var ll2 = CoordsConvert.ConvertUtmToLl(MeasurementCoordinatesReal[MeasurementCoordinatesReal.Count - 1], UtmZoneNs);

				return SphericalCoordCalcs.HaversineBearing(ll1, ll2);
			}

			return Double.NaN;
		}

		private double calculateBearingUTM()
		{
			return GeoCalcs.Points2Bearing(
				MeasurementCoordinatesReal[MeasurementCoordinatesReal.Count - 2],
				MeasurementCoordinatesReal[MeasurementCoordinatesReal.Count - 1]);
		}

		private double calculateArea()
		{
			PolygonUtils.UnclosePolygon(MeasurementCoordinatesReal);
			return Units.SquareMeters2ChosenAreaUnits(PolygonUtils.PolygonArea(MeasurementCoordinatesReal));
		}

		public Func<Point, double?> GetElevation
		{
			get => _getElevation;
			// The tooltip is rebuilt at once, so the slope line appears or disappears as soon as a
			// provider is set or cleared.
			set { _getElevation = value; setTooltipContent(); }
		}

		/// <summary>
		/// Set this before ViewCoordinatesReal, because the converter captures the heading only
		/// when the view rectangle is set.
		/// </summary>
		public double UpHeading { get; set; }

		/// <summary> View coordinates in real world coordinates (not pixels). </summary>
		public Rect ViewCoordinatesReal
		{
			get { return _viewCoordinatesReal; }
			set
			{
				// The heading is compared as well, so a change of heading alone with the same
				// rectangle still rebuilds the converter.
				if (_viewCoordinatesReal != value || _converterUpHeading != UpHeading)
				{
					_viewCoordinatesReal = value;
					// The converter captures ActualWidth, ActualHeight and UpHeading here and
					// when the layer is resized.
					rebuildCoordConverter();
				}
			}
		}

		private void rebuildCoordConverter()
		{
			_converterUpHeading = UpHeading;
			_coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
		}

		/// <summary> Measured distances in fieldCoordinates (real world coordinates). </summary>
		public List<Point> MeasurementCoordinatesReal
		{
			get => _measurementCoordinatesReal;
			set
			{
				// This is a reference comparison, so changing the same list and assigning it again
				// does not redraw. Update(rect, heading) redraws explicitly.
				if (_measurementCoordinatesReal != value)
				{
					_measurementCoordinatesReal = value;

					_timer.Start();

					updateMeasurementLocation();
				}
			}
		}

		public string UtmZoneNs { get; set; }

		public void Add(Rect viewCoordinatesReal, double upHeading, List<Point> measurementCoordinatesReal)
		{
			UpHeading = upHeading;
			ViewCoordinatesReal = viewCoordinatesReal;
			// A fresh copy is always a new reference, so the setter redraws every time and later
			// changes to the caller's list do not reach this layer.
			MeasurementCoordinatesReal = new List<Point>(measurementCoordinatesReal);
		}

		public void Update(Rect viewCoordinatesReal, double upHeading)
		{
			UpHeading = upHeading;
			ViewCoordinatesReal = viewCoordinatesReal;
			// The coordinates themselves are unchanged here, so the setter would not redraw and
			// the redraw has to be requested directly.
			updateMeasurementLocation();
		}

		public void Update(Rect viewCoordinatesReal, double upHeading, List<Point> measurementCoordinatesReal)
		{
			UpHeading = upHeading;
			ViewCoordinatesReal = viewCoordinatesReal;
			MeasurementCoordinatesReal = measurementCoordinatesReal;
		}

		private void updateMeasurementLocation()
		{
			// With no converter or no points, the geometry keeps whatever was last drawn.
			if (_coordConverter == null || MeasurementCoordinatesReal == null || MeasurementCoordinatesReal.Count == 0)
			{
				return;
			}

			// Draw var _paths using the pixel coordinates.
			using (StreamGeometryContext gc = _geometry.Open())
			{
				var pixelCoordinates = new List<Point>();

				foreach (var point in MeasurementCoordinatesReal)
				{
					pixelCoordinates.Add(_coordConverter.RealToPixel_Point(point));
				}

				// The figure is filled but not closed. The start point is also the first point
				// passed to PolyLineTo, which adds a zero-length first segment.
				gc.BeginFigure(pixelCoordinates[0], true, false);
				gc.PolyLineTo(pixelCoordinates, true, true);
			}

			setTooltipContent();

			InvalidateVisual();
		}
	}
}
