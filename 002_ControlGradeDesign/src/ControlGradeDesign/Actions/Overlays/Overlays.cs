using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;

using ScriptableActions;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using MapLib;

namespace ControlGradeDesign.Actions.Overlays
{
	/// <summary>
	/// Scriptable Action deleting a point from a point overlay
	/// </summary>
	public class DeletePointAt : UndoableAction
	{
		/// <summary>
		/// Argument names are passed to FormatScript in the same order as the constructor values
		/// that follow them.
		/// </summary>
		private static readonly string[] ARGUMENT_NAMES = new [] { "layers", "layer", "index" };

		// Fields
		protected LayerVariablesCollection _layersCollection;
		protected PointOverlay _layer;
		private int _index;
		// the removed point
		protected PointLabel _item;

		/// <summary>
		/// Constructor, public and only
		/// </summary>
		/// <param name="layersCollection">Reference to data layers collection holding the point layer</param>
		public DeletePointAt(LayerVariablesCollection layersCollection, PointOverlay layer, int index) : base()
		{
			// Both references are required because Execute and Undo use them without null checks.
			if (layersCollection == null) { throw new System.ArgumentNullException("layersCollection"); }
			if (layer == null) { throw new System.ArgumentNullException("layer"); }

			_layersCollection = layersCollection;
			_layer = layer;
			// The index is not range-checked here; Execute checks it against the point count at
			// the time it runs.
			_index = index;

			_Script = FormatScript(ARGUMENT_NAMES, layersCollection, layer, index);

			TargetCollection = _layersCollection;
			TargetItem = _layer;
		}

		public override bool Execute()
		{
			// An out-of-range index makes Execute report failure and leaves _item unchanged, so a
			// later Undo has nothing new to restore.
			if (_index < 0 || _index >= _layer.Items.Count)
				return false;

			// The removed point is kept so that Undo can rebuild it from its location, value and
			// label.
			_item = _layer.Items[_index];

			_layer.RemoveItem(_item);

			return true;
		}

		public override bool Undo()
		{
			// _item stays null until a delete succeeds, so an Undo before any successful Execute
			// changes nothing.
			if (_item != null)
			{
				// The point is re-added from its stored fields rather than reinserted at _index.
				_layer.AddItem(_item.Location, _item.Value, _item.Label);
				_index = _layer.Items.Count - 1;
			}

			// Undo reports success even when no point was restored.
			return true;
		}
	}

	/// <summary>
	/// Scriptable Action creating the elevation overlay
	/// </summary>
	public class CreateElevationsGrid : UndoableAction
	{
		private static readonly string[] ARGUMENT_NAMES = new [] { "layers", "elevations", "x", "y", "cellSize", "angle", "areaLength", "areaWidth" };

		// Fields
		protected LayerVariablesCollection _layersCollection;
		protected LayerVariablesCollection _elevationsCollection;
		protected Point _center;
		protected double _cellSize;
		protected double _angle;
		protected double _areaLength;
		protected double _areaWidth;

		// a reference to the new layer at its creation
		protected ElevationsGridOverlay _newLayer = null;

		/// <summary>
		/// Constructor, public and only
		/// </summary>
		/// <param name="layersCollection">Reference to data layers collection to whom this layer will be added</param>
		public CreateElevationsGrid(LayerVariablesCollection layersCollection, LayerVariablesCollection elevationsCollection, double x, double y, double cellSize, double angle, double areaLength, double areaWidth) : base()
		{
			if (layersCollection == null) { throw new System.ArgumentNullException("layersCollection"); }
			if (elevationsCollection == null) { throw new System.ArgumentNullException("elevationsCollection"); }

			_layersCollection = layersCollection;
			_elevationsCollection = elevationsCollection;
			// The grid centre is stored as a Point so that every Execute uses the same centre.
			_center = new Point(x, y);
			_cellSize = cellSize;
			_angle = angle;
			_areaLength = areaLength;
			_areaWidth = areaWidth;

			_Script = FormatScript(ARGUMENT_NAMES, layersCollection, elevationsCollection, x, y, cellSize, angle, areaLength, areaWidth);

			TargetCollection = _layersCollection;
		}

		public override bool Execute()
		{
			// The overlay is built once and cached, so undo followed by redo reinserts the same
			// instance instead of creating a new one.
			if (_newLayer == null) // create new layer and save reference only if it's not already done
				_newLayer = new ElevationsGridOverlay(_elevationsCollection, _center, _cellSize, _angle, _areaLength, _areaWidth);

			_newLayer.IsActive = true;
			// Inserting at position 0 places the new layer first in the collection.
			_layersCollection.Insert(0, _newLayer);

			// TargetItem is set only here, because the layer does not exist before the first
			// Execute.
			TargetItem = _newLayer;

			return true;
		}

		public override bool Undo()
		{
			// Undo removes by reference, so it removes only the instance this action inserted.
			if (_newLayer != null)
				_layersCollection.Remove(_newLayer);

			return true;
		}

		/// <summary>
		/// The setter replaces the cached layer, and Execute then inserts that object instead of
		/// building a new one.
		/// </summary>
		public ElevationsGridOverlay NewLayer
		{
			get
			{
				return _newLayer;
			}
			set
			{
				_newLayer = value;
			}
		}
	}

	/// <summary>
	/// Scriptable Action creating the AB Lines overlay
	/// </summary>
	public class CreateABLines : UndoableAction
	{
		private static readonly string[] ARGUMENT_NAMES = new [] { "layers", "x1", "y1", "x2", "y2", "swathWidth", "areaLength", "areaWidth", "utmZone", "utmZoneNs" };

		// Fields
		protected LayerVariablesCollection _layersCollection;
		protected Point _pointA;
		protected Point _pointB;
		protected Double _swathWidth;
		protected Double _areaLength;
		protected Double _areaWidth;
		protected int _utmZone;
		protected string _utmZoneNs;

		// a reference to the new layer at its creation
		protected ABLinesOverlay _newLayer = null;

		/// <summary>
		/// Constructor, public and only
		/// </summary>
		/// <param name="layersCollection">Reference to data layers collection to whom this layer will be added</param>
		public CreateABLines(LayerVariablesCollection layersCollection, double x1, double y1, double x2, double y2, double swathWidth, double areaLength, double areaWidth, int utmZone, string utmZoneNs) : base()
		{
			if (layersCollection == null) { throw new System.ArgumentNullException("layersCollection"); }

			_layersCollection = layersCollection;
			_pointA = new Point(x1, y1);
			_pointB = new Point(x2, y2);
			_swathWidth = swathWidth;
			_areaLength = areaLength;
			_areaWidth = areaWidth;
			_utmZone = utmZone;
			_utmZoneNs = utmZoneNs;

			// The script keeps the raw coordinates and zone values, so replaying it rebuilds the
			// same A-B lines.
			_Script = FormatScript(ARGUMENT_NAMES, layersCollection, x1, y1, x2, y2, swathWidth, areaLength, areaWidth, utmZone, utmZoneNs);

			TargetCollection = _layersCollection;
		}

		/**
		 * Execute the action: Add the new layer to the global layers collection
		 */
		public override bool Execute()
		{
			// The overlay is built once, so redo reinserts the same object along with any changes
			// made to it since.
			if (_newLayer == null) // create new layer and save reference only if it's not already done
				_newLayer = new ABLinesOverlay(_pointA, _pointB, _swathWidth, _areaLength, _areaWidth, _utmZone, _utmZoneNs);

			_newLayer.IsActive = true;

			// be sure that no other lines are marked as selected
			_layersCollection.ClearSelection();
			_newLayer.IsSelected = true; // mark selected

			// Selection is set before insertion, so the layer already shows as selected when the
			// collection adds it.
			_layersCollection.Insert(0, _newLayer);

			TargetItem = _newLayer;

			return true;
		}

		public override bool Undo()
		{
			if (_newLayer != null)
				_layersCollection.Remove(_newLayer);

			return true;
		}

		public ABLinesOverlay NewLayer
		{
			get
			{
				return _newLayer;
			}
			set
			{
				_newLayer = value;
			}
		}
	}

	/// <summary>
	/// Scriptable Action creating a Polygonn
	/// </summary>
	public class CreatePolygon : UndoableAction
	{
		private static readonly string[] ARGUMENT_NAMES = new [] { "layers", "coordinates" };

		// Fields
		protected LayerVariablesCollection _layersCollection;
		private double[] _coordinates;
		
		// a reference to the new layer at its creation
		protected PolygonOverlay _newLayer = null;

		/// <summary>
		/// Constructor, public and only
		/// </summary>
		/// <param name="layersCollection">Reference to layers collection to whom this layer will be added</param>
		public CreatePolygon(LayerVariablesCollection layersCollection, double[] coordinates) : base()
		{
			if (layersCollection == null) { throw new System.ArgumentNullException("layersCollection"); }
			if (coordinates == null) { throw new System.ArgumentNullException("coordinates"); }
			// At least 4 values, meaning two x,y pairs, are required; a shorter array is rejected
			// the same way as a null one.
			if (coordinates.Length < 4) { throw new System.ArgumentNullException("coordinates"); }

			_layersCollection = layersCollection;
			_coordinates = coordinates;

			_Script = FormatScript(ARGUMENT_NAMES, layersCollection, coordinates);

			TargetCollection = _layersCollection;
		}

		/**
		 * Execute the action: Add the new layer to the global layers collection
		 */
		public override bool Execute()
		{
			if (_newLayer == null) // create new layer and save reference only if it's not already done
			{
				// Coordinates are interleaved as x0,y0,x1,y1,… and integer division drops any
				// trailing odd value. For example, 7 values give 3 points.
				int count = _coordinates.Length / 2;
				int ij = 0;
				var pts = new List<Point>();
				for (int i = 0; i < count; i++)
				{
					// Arguments are evaluated left to right, so the first ij++ reads x and the
					// second reads y.
					var p = new Point(_coordinates[ij++], _coordinates[ij++]);
					pts.Add(p);
				}

				// The point list is built only on the first Execute; later Executes reuse the same
				// polygon.
				_newLayer = new PolygonOverlay(pts);
			}

			_newLayer.IsActive = true;

			_layersCollection.Insert(0, _newLayer);

			TargetItem = _newLayer;

			return true;
		}

		public override bool Undo()
		{
			if (_newLayer != null)
				_layersCollection.Remove(_newLayer);

			return true;
		}

		public PolygonOverlay NewLayer
		{
			get
			{
				return _newLayer;
			}
			set
			{
				_newLayer = value;
			}
		}
	}

	/// <summary>
	/// Scriptable Action creating the polyline overlay
	/// </summary>
	public class CreatePolyline : UndoableAction
	{
		private static readonly string[] ARGUMENT_NAMES = new [] { "layers", "coordinates", "polylineIndices" };

		// Fields
		protected LayerVariablesCollection _layersCollection;
		private double[] _coordinates;
		private int[] _polylineIndices;
		
		// a reference to the new layer at its creation
		protected PolylineOverlay _newLayer = null;

		/// <summary>
		/// Constructor, public and only
		/// </summary>
		/// <param name="layersCollection">Reference to  layers collection to whom this layer will be added</param>
		public CreatePolyline(LayerVariablesCollection layersCollection, double[] coordinates, int[] polylineIndices = null) : base()
		{
			if (layersCollection == null) { throw new System.ArgumentNullException("layersCollection"); }
			if (coordinates == null) { throw new System.ArgumentNullException("coordinates"); }
			// At least two x,y pairs are required, as for polygons.
			if (coordinates.Length < 4) { throw new System.ArgumentNullException("coordinates"); }

			_layersCollection = layersCollection;
			_coordinates = coordinates;
			// With no indices supplied, { 0 } means a single polyline that starts at the first
			// point and uses every coordinate.
			if (polylineIndices == null)
				polylineIndices = new int[] { 0 };	// just one polyline starting at 0 and spanning all coordinates
			_polylineIndices = polylineIndices;

			// The script records the defaulted indices, so a replay produces the same
			// single-polyline layout.
			_Script = FormatScript(ARGUMENT_NAMES, layersCollection, coordinates, polylineIndices);

			TargetCollection = _layersCollection;
		}

		/**
		 * Execute the action: Add the new layer to the global layers collection
		 */
		public override bool Execute()
		{
			if (_newLayer == null) // create new layer and save reference only if it's not already done
			{
				// The coordinates are read as interleaved x,y pairs, and a trailing odd value is
				// ignored.
				int count = _coordinates.Length / 2;
				int ij = 0;
				var pts = new List<Point>();
				for (int i = 0; i < count; i++)
				{
					var p = new Point(_coordinates[ij++], _coordinates[ij++]);
					pts.Add(p);
				}

				// A copy of the index array is passed as a list, so the overlay does not share the
				// action's array.
				_newLayer = new PolylineOverlay(pts, _polylineIndices.ToList());
			}

			_newLayer.IsActive = true;

			_layersCollection.Insert(0, _newLayer);

			TargetItem = _newLayer;

			return true;
		}

		public override bool Undo()
		{
			if (_newLayer != null)
				_layersCollection.Remove(_newLayer);

			return true;
		}

		public PolylineOverlay NewLayer
		{
			get
			{
				return _newLayer;
			}
			set
			{
				_newLayer = value;
			}
		}
	}

	/// <summary>
	/// Scriptable Action creating a Strip
	/// </summary>
	public class CreateStrip : UndoableAction
	{
		private static readonly string[] ARGUMENT_NAMES = new [] { "layers", "x", "y", "length", "width", "bearing" };

		// Fields
		protected LayerVariablesCollection _layersCollection;
		private double _originX;
		private double _originY;
		private double _length;
		private double _width;
		private double _bearing;

		// a reference to the new layer at its creation
		protected StripOverlay _newLayer = null;

		/// <summary>
		/// Constructor, public and only
		/// </summary>
		/// <param name="layersCollection">Reference to layers collection to whom this layer will be added</param>
		public CreateStrip(LayerVariablesCollection layersCollection, double x, double y, double length, double width, double bearing) : base()
		{
			if (layersCollection == null) { throw new System.ArgumentNullException("layersCollection"); }

			_layersCollection = layersCollection;
			_originX = x;
			_originY = y;
			_length = length;
			_width = width;
			_bearing = bearing;

			_Script = FormatScript(ARGUMENT_NAMES, layersCollection, x, y, length, width, bearing);

			TargetCollection = _layersCollection;
		}

		/**
		 * Execute the action: Add the new layer to the global layers collection
		 */
		public override bool Execute()
		{
			if (_newLayer == null) // create new layer and save reference only if it's not already done
				_newLayer = new StripOverlay(new Point(_originX, _originY), _length, _width, _bearing);

			_newLayer.IsActive = true;

			_layersCollection.Insert(0, _newLayer);

			TargetItem = _newLayer;

			return true;
		}

		public override bool Undo()
		{
			if (_newLayer != null)
				_layersCollection.Remove(_newLayer);

			return true;
		}

		public StripOverlay NewLayer
		{
			get
			{
				return _newLayer;
			}
			set
			{
				_newLayer = value;
			}
		}
	}

	/// <summary>
	/// Scriptable Action creating the line overlay
	/// </summary>
	public class CreateLine : UndoableAction
	{
		private static readonly string[] ARGUMENT_NAMES = new[] { "layers", "x1", "y1", "x2", "y2", "label", "arrowAtStart", "arrowAtEnd" };

		protected LayerVariablesCollection _layersCollection;

		protected double _startX;
		protected double _startY;
		protected double _endX;
		protected double _endY;

		protected string _label;
		protected bool _arrowAtStart;
		protected bool _arrowAtEnd;

		protected LineOverlay _newLayer;

		public CreateLine(LayerVariablesCollection layersCollection, double x1, double y1, double x2, double y2, string label, bool arrowAtStart, bool arrowAtEnd)
		{
			if (layersCollection == null) { throw new System.ArgumentNullException("layersCollection"); }

			_layersCollection = layersCollection;
			_startX = x1;
			_startY = y1;
			_endX = x2;
			_endY = y2;
			_label = label;
			_arrowAtStart = arrowAtStart;
			_arrowAtEnd = arrowAtEnd;

			_Script = FormatScript(ARGUMENT_NAMES, layersCollection, x1, y1, x2, y2, label, arrowAtStart, arrowAtEnd);

			TargetCollection = _layersCollection;
		}
		
		public override bool Execute()
		{
			if (_newLayer == null) // create new layer and save reference only if it's not already done
				_newLayer = new LineOverlay(new Point(_startX, _startY), new Point(_endX, _endY), _label, _arrowAtStart, _arrowAtEnd);

			_newLayer.IsActive = true;

			_layersCollection.Insert(0, _newLayer);

			TargetItem = _newLayer;

			return true;
		}

		public override bool Undo()
		{
			if (_newLayer != null)
				_layersCollection.Remove(_newLayer);

			return true;
		}

		public LineOverlay NewLayer
		{
			get
			{
				return _newLayer;
			}
			set
			{
				_newLayer = value;
			}
		}
	}

	/// <summary>
	/// Scriptable Action creating the point overlay
	/// </summary>
	public class CreatePoint : UndoableAction
	{
		private static readonly string[] ARGUMENT_NAMES = new[] { "layers", "x", "y", "value", "label", "utmZone", "utmNs" };

		protected LayerVariablesCollection _layersCollection;
		
		readonly double _centerX;
		readonly double _centerY;
		readonly double _value;
		readonly string _label;
		readonly int _utmZone;
		readonly string _utmNs;

		protected PointOverlay _newLayer;

		public CreatePoint(LayerVariablesCollection layersCollection, double x, double y, double value, string label, int utmZone, string utmNs)
		{
			if (layersCollection == null) { throw new ArgumentNullException("layersCollection"); }

			_layersCollection = layersCollection;
			_centerX = x;
			_centerY = y;
			_value = value;
			_label = label;
			_utmZone = utmZone;
			_utmNs = utmNs;

			// The script is built from every constructor value.
			_Script = FormatScript(ARGUMENT_NAMES, layersCollection, x, y, value, label, utmZone, utmNs);

			TargetCollection = _layersCollection;
		}

		public override bool Execute()
		{
			if (_newLayer == null) // create new layer and save reference only if it's not already done
				_newLayer = new PointOverlay(new Point(_centerX, _centerY), _value, _label, _utmZone, _utmNs);

			_newLayer.IsActive = true;

			_layersCollection.Insert(0, _newLayer);

			TargetItem = _newLayer;

			return true;
		}

		public override bool Undo()
		{
			if (_newLayer != null)
				_layersCollection.Remove(_newLayer);

			return true;
		}

		public PointOverlay NewLayer
		{
			get
			{
				return _newLayer;
			}
			set
			{
				_newLayer = value;
			}
		}
	}

	/// <summary>
	/// Scriptable Action creating the circle overlay
	/// </summary>
	public class CreateCircle : UndoableAction
	{
		private static readonly string[] ARGUMENT_NAMES = new[] { "layers", "x1", "y1", "x2", "y2" };

		protected LayerVariablesCollection _layersCollection;

		double _centerX;
		double _centerY;
		double _radiusX;
		double _radiusY;

		// a reference to the new layer at its creation
		protected CircleOverlay _newLayer = null;

		/// <summary>
		/// Constructor, public and only
		/// </summary>
		/// <param name="layersCollection">Reference to data layers collection to whom this layer will be added</param>
		public CreateCircle(LayerVariablesCollection layersCollection, double x1, double y1, double x2, double y2) : base()
		{
			if (layersCollection == null) { throw new System.ArgumentNullException("layersCollection"); }

			_layersCollection = layersCollection;
			_centerX = x1;
			_centerY = y1;
			// The second coordinate pair is passed to CircleOverlay as a Point, not as a scalar
			// radius.
			_radiusX = x2;
			_radiusY = y2;

			_Script = FormatScript(ARGUMENT_NAMES, layersCollection, x1, y1, x2, y2);

			TargetCollection = _layersCollection;
		}

		/**
		 * Execute the action: Add the new layer to the global layers collection
		 */
		public override bool Execute()
		{
			if (_newLayer == null) // create new layer and save reference only if it's not already done
				_newLayer = new CircleOverlay(new Point(_centerX, _centerY), new Point(_radiusX, _radiusY));

			_newLayer.IsActive = true;

			_layersCollection.Insert(0, _newLayer);

			TargetItem = _newLayer;

			return true;
		}

		public override bool Undo()
		{
			if (_newLayer != null)
				_layersCollection.Remove(_newLayer);

			return true;
		}

		public CircleOverlay NewLayer
		{
			get
			{
				return _newLayer;
			}
			set
			{
				_newLayer = value;
			}
		}
	}
}
