/*
 * Builds polygons from the source polylines on a background worker, shows them on a temporary map
 * drawing layer, and keeps them as a PolygonOverlay in the data. Update cancels any earlier
 * worker, clears the drawing layer and resets the result before starting a new run. With
 * IsCloseLine set, the polylines themselves become the polygons; otherwise each polyline is
 * buffered on both sides using Clipper. The newest run's completion, on the UI thread, creates the
 * overlay and draws each outline. The overlay is added to the project's layers only by the
 * window's OK button.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ClipperLib;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlOverlays.Models;
using GradeDesignProjectVariables;

#nullable enable

namespace ControlPolylineToPolygon
{
	public class PolylineToPolygonEditor : OverlayEditor
	{
		public const string POLYGON_LAYER_NAME = "Polygon Layer (Temporary)";
		/// <summary>
		/// OnClosing sets this flag and Update clears it. A completion that arrives while the
		/// window is closing leaves the map untouched.
		/// </summary>
		private volatile bool _isClosing;

		public PolylineToPolygonEditor(Mapper.MapControl mapper, PolylineToPolygonData layer) : base(mapper, layer)
		{
		}

		private BackgroundWorker? _worker;

		public PolygonOverlay? ResultRasterStore
		{
			get => ((PolylineToPolygonData) Layer!).ResultPolygonOverlay;
		}

		public override void Update()
		{
			_isClosing = false;
			var data = Layer as PolylineToPolygonData;

			// polygons update during editing
			_worker?.CancelAsync();
			Clear();
			data!.ResultPolygonOverlay = null;

			List<List<Point>>? result    = null!;
			var                worker    = new BackgroundWorker {WorkerReportsProgress = true, WorkerSupportsCancellation = true};
			data.BusyStatus.ShowBusyIndicator          = true;
			data.BusyStatus.BusyIndicatorProgressValue = 0;
			data.BusyStatus.BusyIndicatorText          = "Creating polygon...";
			worker.DoWork += (sender, e) =>
			{
				var polylines = data.SourcePolyline!.GetPolylines(out _);
				// Half of PolygonWidth is passed as the offset, because Clipper applies its offset
				// on each side of the line.
				result = data.IsCloseLine
					       ? polylines
					       : calculatePolylinesToPolygons(polylines, data.PolygonWidth / 2.0, data.PolygonTruncateEnds);
			};
			worker.RunWorkerCompleted += (sender, e) =>
			{
				// A worker that Update has replaced returns here, so only the newest settings
				// reach the map.
				if (!ReferenceEquals(_worker, worker)) return;
				data.BusyStatus.ShowBusyIndicator = false;
				_worker = null;

				if (_isClosing) return; 
				if (result == null) return;

				// create result polygon overlay and show the polygons on the map
				data.ResultPolygonOverlay = new PolygonOverlay(result) {ShowAngles = false, ShowDistances = false};

				MapControl.AddDrawingLayer(POLYGON_LAYER_NAME);
				foreach (var poly in result)
				{
					var polygon = new List<Point>(poly.Count + 1);
					polygon.AddRange(poly);
					// Appending the first point closes the outline. For example, a 4-corner square
					// is drawn as 5 points that end where they started.
					polygon.Add(poly[0]);
					// A new Guid in each shape name keeps every drawn outline distinct on the
					// shared drawing layer.
					MapControl.SetPolygonFromPolyLine(POLYGON_LAYER_NAME,
						new Shapes.ShapePolyLine(polygon.ToArray(), System.Windows.Media.Colors.Blue, 2, System.Windows.Media.DashStyles.Solid, System.Windows.Media.PenLineCap.Flat, $"poly-{Guid.NewGuid()}", 0));
				}
			};
			_worker = worker;
			worker.RunWorkerAsync();
		}

		public override void Clear()
		{
			MapControl.DeleteDrawingLayer(POLYGON_LAYER_NAME);
		}

		protected override void OnLayerPropertyChanged(object? sender, PropertyChangedEventArgs args)
		{
			base.OnLayerPropertyChanged(sender, args);

			switch (args.PropertyName)
			{
				case nameof(PolylineToPolygonData.PolygonWidth):
				case nameof(PolylineToPolygonData.PolygonTruncateEnds):
				case nameof(PolylineToPolygonData.IsCloseLine):
					Update();
					break;
			}
		}

		public override Window CreateControlWindow()
		{
			return new WindowPolylineToPolygon {DataContext = Layer, Owner = ParentWindow};
		}

		public void OnClosing()
		{
			_isClosing                = true;
			_worker?.CancelAsync();
			Layer!.BusyStatus.ShowBusyIndicator = false;
		}

		/// <summary>
		/// Conversion from Polylines to Polygons by offsetting the lines at both sides
		/// </summary>
		/// <param name="trackLines"></param>
		/// <param name="offset">offset at each side of the line</param>
		/// <param name="truncateEnds">cut the polygon at the line ends instead of extending it</param>
		/// <returns></returns>
		private List<List<Point>>? calculatePolylinesToPolygons(List<List<Point>>? trackLines
			, double offset
			, bool truncateEnds)
		{
			// Clipper works on integer coordinates, so scaling by 100 keeps two decimals. For
			// example, (12.345, 6.7) becomes (1235, 670) with away-from-zero rounding, and maps
			// back to (12.35, 6.7).
			var scaleFactor = 100.0;
			if (trackLines == null || trackLines.Count == 0) return null;
			// An offset below 1 is raised to 1, so any PolygonWidth under 2 produces polygons
			// about 2 units wide.
			if (offset < 1) offset = 1;

			var paths = new List<List<IntPoint>>(trackLines.Count);
			foreach (var track in trackLines)
			{
				paths.Add(track.Select(p => new IntPoint(Math.Round(scaleFactor * p.X, 0, MidpointRounding.AwayFromZero)
				                                       , Math.Round(scaleFactor * p.Y, 0, MidpointRounding.AwayFromZero)))
				               .ToList());
			}

			var solution      = new List<List<IntPoint>>();
			// The arguments are Clipper's miter limit and arc tolerance. With miter joins, a limit
			// of 2 times the offset squares off spikes at sharp turns.
			var clipperOffset = new ClipperOffset(2, 0.25);
			foreach (var path in paths)
			{
				// etOpenButt ends the polygon flush with each line end. etOpenSquare extends the
				// polygon past each end by the offset.
				clipperOffset.AddPath(path, JoinType.jtMiter, truncateEnds ? EndType.etOpenButt : EndType.etOpenSquare);
			}

			// All paths share one ClipperOffset, so buffers that overlap merge into one polygon.
			// The offset is scaled by the same factor as the coordinates.
			clipperOffset.Execute(ref solution, offset * scaleFactor);

			var result = new List<List<Point>>(solution.Count);
			foreach (var polygon in solution)
			{
				result.Add(polygon.Select(p => new Point(p.X / scaleFactor, p.Y / scaleFactor)).ToList());
			}

			return result;
		}
	}
}
