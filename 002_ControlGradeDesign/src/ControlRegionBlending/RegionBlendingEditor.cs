/*
 * Lets the user click a map point to blend slopes across the boundary of the region under that
 * point. The mouse handler finds the top active original surface and the region there. A
 * background task then builds a proximity mask and limits slopes inside it, and the result is
 * shown as a temporary design surface. Each new result replaces the previous preview, which stays
 * tracked in _createdDesignSurfaces and _activeDesignSurface until PersistChanges keeps it or
 * DeletePreviewLayers removes it.
 */
using CommonLib.HelperCode;
using ControlLayerManagement;
using static ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlGradeDesign.HelperCode;
using MapLib;
using Mapper;
using MapperToolbar;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Shapes;
using SurfaceLib;
using SurfaceLib.HelperCode;
using static SurfaceLib.HelperCode.PlanarSmoothing;

namespace ControlRegionBlending
{
	public class RegionBlendingEditor : OverlayEditor
	{
		private readonly SerializableGridLayer _surfaceOriginalGrid;
		private readonly SerializableGridLayer _surfaceUndoGrid;
		public const string TEMP_CUTFILL_SURFACE_NAME = "Temporary Cut/Fill Surface";
		private ElevationLayerVariables _activeDesignSurface;
		/// <summary>
		/// Holds the temporary preview layers added by showPreviewLayer. HasChanges reads it, and
		/// both PersistChanges and DeletePreviewLayers empty it.
		/// </summary>
		private List<LayerVariables> _createdDesignSurfaces = new List<LayerVariables>();

		public RegionBlendingEditor(MapControl mapper, RegionBlendingData layer)
				: base(mapper, layer)
		{
		}

		internal void OnLoaded()
		{
			InitializeProperties(_data, "MaxSlope", "BlendDistance", "BlendAllRegionParts");
		}

		public override MappingCursorType CreateCursor => MappingCursorType.PickPoint;

		public override MappingCursorType EditCursor => CreateCursor;

		protected override void Deactivate()
		{
			// Returns early when the editor is not active, leaving the cursor as it is.
			if (!_active)
			{
				return;
			}
			MapControl.TypeOfCursor = MappingCursorType.Default;
			base.Deactivate();
		}

		public override void Update()
		{
		}

		private RegionBlendingData _data => Layer as RegionBlendingData;

		protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
		{
			Point realWorldLocation = e.location_Real;
			var elevationLayers = _data.ProjVars.ElevationLayers;

			if (elevationLayers == null)
			{
				MessageBox.Show("Please click in the region you wish to smooth with a valid surface shown.");
				return;
			}
			// Only active surfaces of type Original qualify; a null result means none of them
			// covers the clicked point.
			var inputSurface = ElevationLayerVariables.FindTopSurface(
				realWorldLocation,
				elevationLayers.Cast<ElevationLayerVariables>().Where(l => l.SurfaceType == SurfaceType.Original),
				activeOnly: true);
			if (inputSurface == null)
			{
				MessageBox.Show("Please click in the region you wish to smooth with a valid surface shown.");
				return;
			}

			if (_data.StartingSurface != inputSurface)
			{
				_data.StartingSurface = inputSurface;
			}
			var surface = inputSurface;
			var raster = surface.GridLayer.ToRasterStore();

			// FindRegion returns the layer holding the region and passes the region itself out;
			// both are needed to go on.
			var regionFoundInElevations = _data.ProjVars.RegionLayers.FindRegion(realWorldLocation, out var region);
			if (regionFoundInElevations == null || region == null)
			{
				MessageBox.Show("Please click in the region you wish to smooth. If you wish to smooth two regions you can click on one (and smooth it) then the other");
				return;
			}

			List<Point> regionPoints = null;
			// With BlendAllRegionParts set, every vertex of the region layer forms the path;
			// otherwise only the polygon of the clicked region does.
			if (_data.BlendAllRegionParts)
			{
				regionPoints = regionFoundInElevations.Vertices.ToList();
			}
			else
			{
				regionPoints = regionFoundInElevations.GetRegionPolygonPoints(region);
			}

			_data.BusyStatus.Start("Smoothing region boundaries", true);

			// Repeats the first point so the path is closed.
			regionPoints.Add(regionPoints[0]);
			// The kernel radius is at least three cells and grows with the blend distance: with 1
			// m cells and a 20 m distance it is max(3, 2) = 3 m, and with a 100 m distance it is
			// max(3, 10) = 10 m.
			var kernelSizeInMeters = Math.Max(3 * raster.CellWidth, _data.BlendDistance / 10);
			var touchDistance = _data.BlendDistance;
			var maxSlope = _data.MaxSlope;
			// The settings are copied to locals before Task.Run, so the background run uses the
			// values as they were at the click.
			var token = _data.BusyStatus.CancellationToken;

			Task.Run(() => runRegionSmoothComputation(raster, maxSlope, kernelSizeInMeters, regionPoints,
				touchesDistance: touchDistance, _data.BusyStatus.ProgressChangedEventHandler, token)
			).ContinueWith(task =>
			{
				// These defaults remain when the run is cancelled, and the null grid then marks
				// the cancellation below.
				BlendResult outcome = default;
				double biggestSlope = double.NaN;
				double[,] updatedGrid = null;
				try
				{
					(outcome, biggestSlope, updatedGrid) = task.Result;
				}
				catch (AggregateException e) when (e.InnerExceptions.Any(inner => inner is OperationCanceledException))
				{ }
				// Status, messages and layer changes are invoked on the dispatcher because the
				// continuation may run on a pool thread.
				Application.Current.Dispatcher.Invoke(() =>
				{
					_data.BusyStatus.FinishAndResetCancelled();
					var showUnlockDialog = true;

					switch (outcome)
					{
						// Slopes already within the limit leave nothing to preview, so Apply stays
						// off.
						case BlendResult.CantSmoothIsConvex:
							MessageBoxHelper.ShowNonblocking($"Nothing to do, because slope wasn't bigger than {maxSlope:N2}%");
							showUnlockDialog = false;
							break;
						case BlendResult.CouldntAttainSlope:
							MessageBoxHelper.ShowNonblocking($"Could only blend to {biggestSlope:N2}%. For more, increase the blend distance.");
							break;
						case BlendResult.Completed:
							MessageBoxHelper.ShowNonblocking($"Blend successful!");
							break;
						default:
							MessageBoxHelper.ShowNonblocking($"We had to stop with slopes above {maxSlope:N2}%. " +
								$"We achieved {biggestSlope:N2}%." + Environment.NewLine + "You can resume by clicking apply again.");
							break;
					}
					// A cancelled run has no grid: the earlier preview and its Apply state stay.
					if (updatedGrid == null)
						return;
					// Apply is enabled exactly when a preview is shown.
					_data.CanApply = showUnlockDialog;
					if (showUnlockDialog)
					{
						var inputSurfaceCopy = inputSurface;
						showPreviewLayer(_data.ProjVars.ElevationLayers, inputSurfaceCopy, updatedGrid);
					}
				});
			});
		}

		/// <summary>
		/// Builds a proximity mask of cells within touchesDistance of the region path, then runs
		/// KillSlopes on the raster grid limited to that mask, for up to 1000 steps. Cancellation
		/// through the token surfaces as an OperationCanceledException, which the continuation
		/// catches.
		/// </summary>
		private (BlendResult outcome, double maxSlopeAttained, double[,] grid) runRegionSmoothComputation(
			RasterStoreFast raster, double maxSlopePerCent, double kernelSizeInMeters,
			List<Point> regionPoints, double touchesDistance,
			ProgressChangedEventHandler progressUpdater = null,
			CancellationToken token = default)
		{
			if (progressUpdater != null)
			{
				progressUpdater(this, new ProgressChangedEventArgs(0, "Mapping blend..."));
			}
			var proxyGrid = GridHelpers.MakeProximityMapByPath((float)touchesDistance, regionPoints, raster, progressUpdater, token);

			if (progressUpdater != null)
			{
				progressUpdater(this, new ProgressChangedEventArgs(0, "Blending..."));
			}

			// Checked between stages, so a cancel during mapping stops the run before smoothing
			// starts.
			token.ThrowIfCancellationRequested();

			// The kernel radius ranges from 0 to kernelSizeInMeters and keeps that same distance
			// from the boundary.
			var result = PlanarSmoothing.KillSlopes(initialSurface: raster.Grid, nullValue: raster.NullValue, cellSize: raster.CellWidth,
				new SmoothingKernel(raster.CellWidth, minimumRadiusInMeters: 0, maximumRadiusInMeters: kernelSizeInMeters,
				minimumDistanceFromBoundaryMeters: kernelSizeInMeters), maxSlopePerCent: maxSlopePerCent, steps: 1000,
				regionProximityMask: proxyGrid, progressChangedEventHandler: progressUpdater, cancellationToken: token);

			return result;
		}

		/// <summary>
		/// True while an unsaved preview exists.
		/// </summary>
		public bool HasChanges => _createdDesignSurfaces?.Any() == true;

		private void showPreviewLayer(LayerVariablesCollection elevationLayers, ElevationLayerVariables sourceLayer, double[,] designGrid)
		{
			if (sourceLayer == null)
			{
				return;
			}
			// Removes the previous preview, matched by NameOrId, so only one preview stays on the
			// map; when nothing matches the index is -1 and nothing is deleted.
			if (_activeDesignSurface != null)
			{
				var toDelete = elevationLayers.Where(l => l.NameOrId == _activeDesignSurface.NameOrId).FirstOrDefault();
				var toDeleteIndex = elevationLayers.IndexOf(toDelete);
				if (toDeleteIndex != -1)
				{
					LayerDelete.Execute(Tuple.Create(elevationLayers, toDeleteIndex), MapControl);
				}
			}

			_createdDesignSurfaces.Clear();
			// The clone is marked as a temporary, active design surface and given the smoothed
			// grid.
			_activeDesignSurface = sourceLayer.Clone();
			_activeDesignSurface.SurfaceType = SurfaceType.Design;
			_activeDesignSurface.IsTemporaryLayer = true;
			_activeDesignSurface.DisplayName = "Smoothed Region Surface";
			_activeDesignSurface.GridLayer.Grid = designGrid;
			_activeDesignSurface.IsActive = true;

			_createdDesignSurfaces.Add(_activeDesignSurface);

			// The same clone is passed as both the comparison and the design surface, with index
			// 0, true and no grid layer.
			LayerAddDesignElevation.Execute(new
				Tuple<ElevationLayerVariables, // comp
				ElevationLayerVariables, // design
				int, bool, SerializableGridLayer>
				(_activeDesignSurface, _activeDesignSurface, 0, true, null), MapControl);
		}

		/// <summary>
		/// Drops points that lie on the raster edge and splits the remaining points into runs
		/// wherever consecutive points are more than four cell heights apart. For example, with 1 m
		/// cells, points A, B and C followed by a point D 10 m from C give A, B, C as the first
		/// run.
		/// </summary>
		public static IEnumerable<IEnumerable<Point>> GetInternalRegionBorders(IEnumerable<IEnumerable<Point>> regionLines, RasterStoreFast raster)
		{
			var boundary = regionLines
				.SelectMany(b => b)
				.Where(point => !RasterMorphs.IsOnBoundry(raster, RasterMorphs.UTM2GridPoint_Obsolete(raster, point)))
				.ToList();

			if (!boundary.Any())
			{
				// With no interior points, no runs are yielded.
				yield break;
			}
			var startIndex = 0;
			for (var i = 1; i < boundary.Count; i++)
			{
				var previsous = boundary[i - 1];
				var point = boundary[i];
				var isTeleporting = (point - previsous).Length > raster.CellHeight * 4;
				if (isTeleporting)
				{
					yield return boundary.Skip(startIndex).Take(i - startIndex).ToList();
					startIndex = i + 1;
				}
			}

			// Yields the trailing run if any points remain after the last jump.
			if (startIndex != boundary.Count)
			{
				yield return boundary.Skip(startIndex).ToList();
			}
		}

		public override void Clear()
		{
		}

		protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			base.OnLayerPropertyChanged(sender, args);
		}

		public override Window CreateControlWindow()
		{
			// The window binds to the layer data and is owned by the parent window.
			return new WindowRegionBlendingControls()
			{
				DataContext = Layer,
				Owner = ParentWindow
			};
		}

		public void DeletePreviewLayers()
		{
			// ToList copies the tracked layers, so the Clear below does not empty the list handed
			// to the delete command.
			var toDelete = _createdDesignSurfaces.ToList();
			LayersDelete.Execute(Tuple.Create(_data.ProjVars.ElevationLayers, toDelete), MapControl);
			_createdDesignSurfaces.Clear();
			_activeDesignSurface = null;
		}

		/// <summary>
		/// Keeps the previews by clearing their temporary flag. They stay in the layer collection
		/// but are no longer tracked, so HasChanges becomes false.
		/// </summary>
		public void PersistChanges()
		{
			foreach (var layer in _createdDesignSurfaces)
			{
				((ElevationLayerVariables)layer).IsTemporaryLayer = false;
			}

			_createdDesignSurfaces.Clear();
			_activeDesignSurface = null;
		}
	}
}
