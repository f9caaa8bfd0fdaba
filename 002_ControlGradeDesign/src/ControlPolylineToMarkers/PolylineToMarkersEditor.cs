/*
 * Samples the source polylines into marker points on a background worker and publishes them as a
 * temporary point overlay in the project's overlay list. Update clears the drawing layer, resets
 * the data's result and starts a new worker. The worker's DoWork steps along each polyline either
 * by horizontal distance or by elevation step, reading heights from the selected surfaces.
 * RunWorkerCompleted runs only for the newest worker: it replaces the marker overlay left by the
 * previous run and labels each point by elevation or by its running count. Spacing, label and
 * direction changes rerun Update, and OnClosing makes a late completion do nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using ClipperLib;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlOverlays.Models;
using GradeDesignProjectVariables;

#nullable enable

namespace ControlPolylineToMarkers
{
	public class PolylineToMarkersEditor : OverlayEditor
	{
		public const string POLYGON_LAYER_NAME = "Marker Layer (Temporary)";
		/// <summary>
		/// Set by OnClosing and cleared at the start of each Update. The completion handler reads
		/// it and publishes nothing once the window has begun closing.
		/// </summary>
		private volatile bool _isClosing;

		public PolylineToMarkersEditor(Mapper.MapControl mapper, PolylineToMarkersData layer) : base(mapper, layer)
		{
		}

		private BackgroundWorker? _worker;

		/// <summary>
		/// Id of the marker overlay that the last completed run inserted into the project's layers.
		/// int.MinValue means no overlay exists yet, so the first run skips the search for an old
		/// one.
		/// </summary>
		private int _overlayId = int.MinValue;

		/// <summary>
		/// Reads the data's result overlay, which Update sets back to null at the start of every
		/// run.
		/// </summary>
		public PointOverlay? ResultRasterStore => ((PolylineToMarkersData)Layer!).ResultPointOverlay;

		public override void Update()
		{
			_isClosing = false;
			var data           = Layer as PolylineToMarkersData;

			// polygons update during editing
			Clear();
			// Clearing the result first means that between runs readers see null rather than the
			// output of older settings.
			data!.ResultPointOverlay = null;

			// DoWork writes this on the worker thread and RunWorkerCompleted reads it. It stays
			// null when the source has no polylines, and the completion then returns without
			// touching any overlay.
			List<List<XYZPoint>>? result = null!;
			// The old worker is only asked to cancel. Whether or not it stops, its completion
			// handler returns early, because _worker is replaced below with the new worker.
			_worker?.CancelAsync();
			var                   worker = new BackgroundWorker {WorkerReportsProgress = true, WorkerSupportsCancellation = true};
			data.BusyStatus.ShowBusyIndicator         = true;
			data.BusyStatus.BusyIndicatorProgressValue = 0;
			data.BusyStatus.BusyIndicatorText          = "Creating polygon...";
			worker.DoWork += (sender, e) =>
			{
				var polyLines = data.SourcePolyline!.GetPolylines(out _);
				// Reversing each point list makes both the sampling and the count labels start
				// from the polyline's original end point.
				if (data.ReverseStartEnd)
				{
					foreach (var polyLine in polyLines)
					{
						polyLine.Reverse();
					}
				}

				if (data.SpacingType == OrientationTypes.Horizontal)
					result = calculatePolylinesToMarkersHorizontal(data.SelectedSurfaces!, polyLines, data.MarkerHorizontalSpacing);
				else
					result = calculatePolylinesToMarkersVertical(data.SelectedSurfaces!, polyLines, data.MarkerVerticalSpacing);
			};
			worker.RunWorkerCompleted += (sender, e) =>
			{
				// A run that has been replaced by a newer one leaves the overlay to that run.
				if (!ReferenceEquals(_worker, worker)) return;
				// The busy indicator and _worker are reset before the closing and null-result
				// checks, so the latest run always turns the indicator off.
				data.BusyStatus.ShowBusyIndicator = false;
				_worker                          = null;

				if (_isClosing) return;
				if (result == null) return;

				PointOverlay? markOverlay = null;

				// remove the previously created marker overlay
				if (_overlayId > int.MinValue)
				{
					var overlay = data.ProjVars!.OverlayLayers
					                  .Where(l => l.Id == _overlayId && l is PointOverlay)
					                  .FirstOrDefault();

					if (overlay != null)
					{
						markOverlay = overlay as PointOverlay;
						data.ProjVars.OverlayLayers.Remove(markOverlay);

						// do not reuse point overlay
						if (markOverlay != null)
						{
							markOverlay.Clear();
							markOverlay = null;
						}
					}
				}

				// create new store if needed
				markOverlay ??= new PointOverlay {IsTemporaryLayer = true, IsActive = true};
				// The new id is stored so that the next completed run can find and remove this
				// overlay.
				_overlayId  =  markOverlay.Id;

				if (markOverlay != null)
				{
					markOverlay.Clear();
					var markers = new List<Point>();
					var labels  = new List<string>();
					foreach (var polygon in result)
					{
						// The index restarts for each polyline. For example, two polylines
						// yielding 3 and 2 markers are labelled 1, 2, 3, 1, 2.
						var markerIndex = 0;
						foreach (var location in polygon)
						{
							markerIndex++;
							var label = string.Empty;

							// Elevation labels convert meters to the chosen length unit with two
							// decimals, followed by the unit abbreviation. Any label type other
							// than Elevation or Count leaves the label empty.
							if (data.LabelType == MarkerLabelTypes.Elevation)
								label = $"{location.Z.Meters2ChosenLengthUnits():F2}{Units.CurrentLengthUnitAbbreviation()}";
							else if (data.LabelType == MarkerLabelTypes.Count)
								label = $"{markerIndex}";

							markers.Add(new Point(location.X, location.Y));
							labels.Add(label);
						}
					}

					// Horizontal sampling places a marker at distance 0 of each polyline, so the
					// warning is raised only when vertical sampling produces no markers.
					data.ShowNoMarkWarningMessage = false;
					if (markers.Count > 0)
					{
						markOverlay.AddItems(markers, labels);
						// Inserting at index 0 puts the marker overlay first in the project's
						// overlay list.
						data.ProjVars!.OverlayLayers.Insert(0, markOverlay);
					}
					else
					{
						if (data.SpacingType == OrientationTypes.Vertical)
						{
							data.ShowNoMarkWarningMessage = true;
						}
					}
				}
			};
			_worker = worker;
			worker.RunWorkerAsync();
		}

		/// <summary>
		/// Update calls this before each run, and the window's Closed handler calls it as well.
		/// </summary>
		public override void Clear()
		{
			MapControl.DeleteDrawingLayer(POLYGON_LAYER_NAME);
		}

		protected override void OnLayerPropertyChanged(object? sender, PropertyChangedEventArgs args)
		{
			base.OnLayerPropertyChanged(sender, args);

			// Only these five properties trigger a rerun here. For example, a change to
			// SelectedSurfaces or SourceLayer does not recompute the markers in this switch.
			switch (args.PropertyName)
			{
				case nameof(PolylineToMarkersData.MarkerVerticalSpacing):
				case nameof(PolylineToMarkersData.MarkerHorizontalSpacing):
				case nameof(PolylineToMarkersData.SpacingType):
				case nameof(PolylineToMarkersData.LabelType):
				case nameof(PolylineToMarkersData.ReverseStartEnd):
					Update();
					break;
			}
		}

		public override Window CreateControlWindow()
		{
			return new WindowPolylineToMarkers {DataContext = Layer, Owner = ParentWindow};
		}

		public void OnClosing()
		{
			// Setting the flag before cancelling means that a worker finishing in between still
			// skips publishing its result.
			_isClosing                = true;
			_worker?.CancelAsync();
			Layer!.BusyStatus.ShowBusyIndicator = false;
		}

		/// <summary>
		/// Conversion from Polyline to Markers distributed horizontally at set interval distance
		/// </summary>
		/// <param name="layers"></param>
		/// <param name="trackLines"></param>
		/// <param name="distance"></param>
		/// <returns></returns>
		private List<List<XYZPoint>>? calculatePolylinesToMarkersHorizontal(List<ElevationLayerVariables> layers
			, List<List<Point>>? trackLines
			, double distance)
		{
			// A distance below 1 is raised to 1 so that the loop always advances. For example, 0.2
			// becomes 1, and a line of length 2.5 then gets markers at 0, 1 and 2.
			if (trackLines == null || trackLines.Count == 0) return null;
			if (distance < 1) distance = 1;

			var result = new List<List<XYZPoint>>();
			foreach (var track in trackLines)
			{
				var trackLength = track.LengthOfPolyline();
				var trackDist   = 0.0;
				var markers     = new List<XYZPoint>();
				// Stepping starts at 0 and continues while the position is within the length. With
				// length 250 and distance 100, markers fall at 0, 100 and 200; the end point is
				// marked only when the length is an exact multiple of the distance.
				for (; trackDist <= trackLength; trackDist += distance)
				{
					var location      = track.PointAtDistanceAlongLine(trackDist);
					var foundNonNull = false;
					// Surfaces are tried in list order. The first one that returns an elevation
					// that is neither null nor its grid's NullValue supplies the height, and later
					// surfaces serve only as fallbacks.
					foreach (var layer in layers)
					{
						var elevation = layer.GetElevation(location, true);
						if (elevation == null || elevation == layer.GridLayer.NullValue) continue;

						markers.Add(new XYZPoint(location.X, location.Y, elevation.Value));
						foundNonNull = true;
						break;
					}

					// if there are any null values, we add them as regular markers - in 0.0 elevation
					if (foundNonNull == false) markers.Add(new XYZPoint(location.X, location.Y, 0.0));
				}

				// A polyline adds a list only when it produced at least one marker.
				if (markers.Count > 0) result.Add(markers);
			}

			return result;
		}

		/// <summary>
		/// Conversion from Polyline to Markers distributed vertically at set interval height
		/// </summary>
		private static List<List<XYZPoint>>? calculatePolylinesToMarkersVertical(List<ElevationLayerVariables> layers
			, List<List<Point>>? trackLines
			, double height)
		{
			if (trackLines == null || trackLines.Count == 0) return null;

			var result = new List<List<XYZPoint>>();
			foreach (var track in trackLines)
			{
				// The callback returns the first elevation from the surface list that is neither
				// null nor that grid's NullValue, or null when no surface has data at that
				// location.
				var markers = PolyLineUtils.PolylineToMarkersVertical(track, height, location =>
				{
					foreach (var layer in layers)
					{
						var elevation = layer.GetElevation(location, true);
						if (elevation == null || elevation == layer.GridLayer.NullValue) continue;
						return elevation;
					}

					return null;
				});

				// Null or empty marker lists are dropped, so a polyline with no vertical crossings
				// adds nothing to the result.
				if (markers != null && markers.Count > 0)
					result.Add(markers);
			}

			return result;
		}
	}
}
