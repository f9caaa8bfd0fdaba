/*
 * Holds the geometry of a layer: one shared list of points, plus polygons that refer to those
 * points by their index in the list. Editing methods move, insert and delete vertices, delete
 * edges, cut polygons along a line and merge vertices that lie nearly on top of each other. Each
 * of them rewrites the index references of every polygon so they stay in step with the vertex
 * list. Deleting a vertex renumbers every reference above it, so the order of deletions matters.
 * Validity checks look for crossing, nested or counter-clockwise polygons and invalid coordinates.
 * Changes to the hooked collections send a GraphicsChanged system notification carrying this
 * layer.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using Messaging;
using CommonLib.HelperCode;
using static Shapes2DHelper.PolygonMath;
using Shapes2DHelper;
using System.Windows.Media.Imaging;
using CommonLib.Models;
using CommonLib;
using static CommonLib.Telemetry;

namespace ControlLayerManagement.Models
{
	[DataContract]
	public abstract class GeometryLayerVariables : LayerVariables, IGeometryLayer, IHasUtmZoneUtmNs
	{
		/// <summary>
		/// Records one polygon slot that was rewritten while merging duplicate vertices. partIndex
		/// is the position in Polygons and vertexIndex is the position inside that polygon.
		/// OptimizeVertices replays these records in reverse to put the old references back.
		/// </summary>
		private class vertexSwap
		{
            public readonly int partIndex;
            public readonly int vertexIndex;
            public readonly int oldIndex;
            public readonly int newIndex;
            public vertexSwap(int partIndex, int vertexIndex, int oldIndex, int newIndex)
            {
                this.partIndex = partIndex;
                this.vertexIndex = vertexIndex;
                this.oldIndex = oldIndex;
                this.newIndex = newIndex;
            }
        }

		public static readonly string MAPPER_ID_PREFIX = "geometry";
		/// <summary>
		/// This is a squared distance. Two points count as one vertex when dx*dx + dy*dy &lt;=
		/// 0.0625. For example, (0,0) and (0.2,0.1) give 0.04 + 0.01 = 0.05, so they match.
		/// </summary>
		public const double VERTEX_IDENTITY_DISTANCE2 = 0.0625;

		[DataMember(Order = 1)]
		public virtual int UtmZone
        {
			get => _utmZone; 
			set => _utmZone = value;
		}

		[DataMember(Order = 2)]
		public virtual string UtmNs
        {
			get => _utmNs;
			set => _utmNs = value;
		}

		[XmlIgnore]
		public virtual int VertexCount => Vertices.Count;

		[XmlIgnore]
		public override string MapperId
		{
            get
			{
                // The id is built lazily on first read, so Id 7 yields "geometry7". Assigning null
                // makes the next read rebuild it from Id.
                if (_mapperId == null) _mapperId = MAPPER_ID_PREFIX + this.Id.ToString();
                return _mapperId;
			}
            set
            {
                _mapperId = value;
            }
        }

		/// <summary>
		/// Polygons store positions in this collection, so inserting or removing anywhere other
		/// than the end shifts what every later reference points to.
		/// </summary>
		[DataMember(Order = 3)]
		public abstract ObservableCollection<Point> Vertices { get; set; }

		[DataMember(Order = 4)]
		public abstract ObservableCollection<RegionPolygon> Polygons { get; set; }

		[XmlIgnore]
		public abstract double Area { get; }

		[XmlIgnore]
		public int LastMovedVertex
		{
			get; private set;
		}

		private int _utmZone;
		private string _utmNs;
		private string _mapperId;

		public abstract bool IsPointInside(Point point);

		/// <summary>
		/// Only the collection instances returned at construction time get change handlers here.
		/// Derived field initializers run before this base constructor, so inline-initialised
		/// collections are already non-null.
		/// </summary>
		public GeometryLayerVariables()
        {
            if (Vertices != null) Vertices.CollectionChanged += onVertexCollectionChanged;
            if (Polygons != null) Polygons.CollectionChanged += onPolygonCollectionChanged;
        }

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        /// <summary>
        /// Scans every vertex and compares squared distances, so no square root is taken. The
        /// strict &lt; keeps the first index on ties. Example: vertices (0,0) and (3,4) with query
        /// (3,3) give 18 and 1, so the result is index 1 with minDistance2 = 1. An empty or null
        /// list yields -1 and double.MaxValue.
        /// </summary>
        public int GetNearestVertex(double x, double y, out double minDistance2)
        {
			minDistance2 = double.MaxValue;

			if (Vertices == null || Vertices.Count == 0)
            {
                return -1;
            }

            int index = -1;
            for (int i = 0; i < Vertices.Count; i++)
            {
                Point point = Vertices[i];
                double dx = point.X - x;
                double dy = point.Y - y;
                double distance2 = dx * dx + dy * dy;
                if (distance2 < minDistance2)
                {
                    minDistance2 = distance2;
                    index = i;
                }
            }

            return index;
        }

        /// <summary>
        /// Each Add raises CollectionChanged, so one notification is sent per point rather than one
        /// for the whole batch.
        /// </summary>
        protected void AddVertices(IEnumerable<Point> points)
        {
            foreach (Point p in points)
            {
                Vertices.Add(p);
            }
        }

        private void onVertexCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
			// Any add, remove, replace or clear of the vertex list sends this notification,
			// including the temporary additions made by InsertVertex and CutPolygon.
			Notifier.System(MessageSubtype.GraphicsChanged, this);
        }

        private void onPolygonChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
			Notifier.System(MessageSubtype.GraphicsChanged, this);
		}

		private void onPolygonCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
		{
			Notifier.System(MessageSubtype.GraphicsChanged, this);
		}

		#region geometry editing methods

		/// <summary>
		/// An out-of-range index yields (0,0) rather than an exception.
		/// </summary>
		public virtual Point GetVertex(int vertex)
		{
			if (vertex < 0 || vertex >= Vertices.Count) { return new Point(0, 0); }
            return Vertices[vertex];
        }
		/// <summary>
		/// The base layer supports no segment-based addition and always reports failure; derived
		/// layers may override this.
		/// </summary>
		public virtual bool AddVertex(Point coordinates, int segment)
		{
			return false;
		}
		/// <summary>
		/// Replacing the point in place moves it in every polygon that references this index,
		/// because polygons hold indices, not copies. The feature argument is not used in this base
		/// version.
		/// </summary>
		public virtual bool MoveVertex(int vertex, int feature, Point coordinates)
		{
			// Override this method by the layer
			if (vertex < 0 || vertex >= Vertices.Count) { return false; }
			Vertices[vertex] = coordinates;
			LastMovedVertex = vertex;
			return true;
		}
		public virtual bool InsertVertex(int vertex1, int vertex2, Point newPoint)
        {
			return InsertVertex(vertex1, vertex2, newPoint, out _);
		}

		/// <summary>
		/// The new point is appended first so that its index, Count - 1, is known before searching.
		/// Every polygon is scanned for an edge vertex1-vertex2 in either direction. The break
		/// leaves only the inner loop, so each polygon sharing that edge gets the new index, and
		/// foundPolygon ends as the last one matched.
		/// </summary>
		public virtual bool InsertVertex(int vertex1, int vertex2, Point newPoint, out RegionPolygon foundPolygon)
		{
			bool success = false;
			foundPolygon = null;

			// New points are appended to the point collection
			Vertices.Add(newPoint);
			int newPointIndex = Vertices.Count - 1;
			int index1, index2;

			// All polygons are checked at once
			foreach (RegionPolygon polygon in Polygons)
			{
				for (int i = 0; i < polygon.Count; i++)
				{

					// Position 0 pairs with the last position so the closing edge is tested too.
					// Example: in [0,1,2,3] with edge (3,0), the match is at i = 0, and inserting
					// at 0 gives [N,0,1,2,3], which cyclically puts N between 3 and 0.
					index1 = (i == 0 ? polygon.Count - 1 : i - 1);
					index2 = i;
					if ((polygon[index1] == vertex1 && polygon[index2] == vertex2) ||
						(polygon[index2] == vertex1 && polygon[index1] == vertex2))
					{
						polygon.Insert(index2, newPointIndex);
						success = true;
						foundPolygon = polygon;
						break;
					}
				}
			}

			// Inserting into polygon failed, so removing the appended point again
			if (!success) { Vertices.RemoveAt(newPointIndex); }

			return success;
		}

		/// <summary>
		/// The snapshot gets its own copy of the vertex list, and each polygon is copied through
		/// the RegionPolygon copy constructor, so later edits to the live geometry leave it as it
		/// was.
		/// </summary>
		public virtual GeometryState GetGeometryState()
		{
			GeometryState state = new();

			state.Vertices = new List<Point>(Vertices);
			state.Polygons = new List<RegionPolygon>();
			foreach (RegionPolygon polygon in Polygons)
			{
				state.Polygons.Add(new RegionPolygon(polygon));
			}
			state.Boundaries = null;

			return state;
		}

		public virtual void ApplyGeometryState(GeometryState state)
		{
			ApplyGeometryState(state, true);
		}

		/// <summary>
		/// Vertices and polygons are cleared and refilled one item at a time, so hooked collections
		/// raise a change per item. signal only controls the extra "Geometry" property notification
		/// at the end.
		/// </summary>
		protected virtual void ApplyGeometryState(GeometryState state, bool signal)
		{
			Vertices.Clear();
			foreach (Point p in state.Vertices)
			{
				Vertices.Add(p);
			}

			// The state's polygons are copied, so later edits, which write into the live
			// polygons, cannot change the state kept for undo and redo.
			Polygons.Clear();
			foreach (RegionPolygon p in state.Polygons)
			{
				Polygons.Add(p.Clone());
			}

            if (signal)
            {
                OnPropertyChanged("Geometry");
            }
        }

		public virtual bool DeleteVertex(int index)
		{
            return DeleteVertex(index, false);
		}

		/// <summary>
		/// Edges are compared without direction, so {3,5} and {5,3} count as the same edge.
		/// </summary>
		private bool isSameEdge(int[] edge1, int[] edge2)
		{
			if (edge1[0] == edge2[0] && edge1[1] == edge2[1]) { return true; }
			if (edge1[0] == edge2[1] && edge1[1] == edge2[0]) { return true; }
			return false;
		}

		/// <summary>
		/// With checks enabled, deletion is refused when any polygon using the vertex would drop
		/// below three entries. It is also refused when the vertex is shared by several polygons
		/// and an edge at it in one polygon is not also an edge in each other polygon using it.
		/// noChecks skips both tests and is used when indices are already known to be unreferenced.
		/// </summary>
		public bool DeleteVertex(int index, bool noChecks)
        {
			if (index < 0 || index >= Vertices.Count) { return false; }
			if (!noChecks)
			{
				List<RegionPolygon> vertexPolygons = getVertexPolygonReferences(index);

				for (int i = 0; i < vertexPolygons.Count; i++)
				{
					RegionPolygon polygon = vertexPolygons[i];
					if (polygon.Count <= 3) { return false; }

					List<int[]> vertexEdgeReferences = getVertexEdgeReferences(polygon, index);
					foreach (int[] edge in vertexEdgeReferences)
					{
						for (int j = 0; j < vertexPolygons.Count; j++)
						{
							if (i == j) { continue; }
							RegionPolygon polygon2 = vertexPolygons[j];
							List<int[]> vertexEdgeReferences2 = getVertexEdgeReferences(polygon2, index);

							bool success = false;
							foreach (int[] edge2 in vertexEdgeReferences2)
							{
								if (isSameEdge(edge, edge2))
								{
									success = true;
									break;
								}
							}

							if (!success) { return false; }
						}
					}
				}
			}

			// After removing the point, each reference to it is dropped and each higher reference
			// is lowered by one. Example: deleting index 2 turns polygon [0,2,3,4] into [0,2,3].
			Vertices.RemoveAt(index);
			foreach (RegionPolygon polygon in Polygons)
			{
				int pointCount = polygon.Count;
				int j = 0;
				// pointCount is reduced on removal and j is not advanced, because RemoveAt shifts
				// the next entry into slot j.
				while (j < pointCount)
				{
					if (polygon[j] == index)
					{
						polygon.RemoveAt(j);
						pointCount--;
					}
					else if (polygon[j] > index)
					{
						polygon[j] = polygon[j] - 1;
						j++;
					}
					else
					{
						j++;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Edge i runs from polygon[i] to polygon[i+1], and the last edge wraps back to polygon[0].
		/// Each hit records the edge position and both vertex indices, so later steps can find the
		/// edge again in other polygons. With more than one hit, the list is ordered by
		/// EdgeIntersectionPoint's own comparison.
		/// </summary>
		public List<EdgeIntersectionPoint> CalcIntersections(RegionPolygon polygon, Point lineStart, Point lineEnd)
		{
			List<EdgeIntersectionPoint> intersections = new();
			int startPoint, endPoint;
			Point thePoint;

            for (int i = 0; i < polygon.Count; i++)
			{
				startPoint = polygon[i];
				Point sp = Vertices[startPoint];
				if (i < polygon.Count - 1)
				{
					endPoint = polygon[i + 1];
				}
				else
				{
					endPoint = polygon[0];
				}
				Point ep = Vertices[endPoint];

				if (CalcIntersection(sp, ep, lineStart, lineEnd, out thePoint))
				{
					EdgeIntersectionPoint ipoint = new EdgeIntersectionPoint(i, thePoint)
					{
						EdgeStart = startPoint,
						EdgeEnd = endPoint
					};
					intersections.Add(ipoint);
				}
			}

			if (intersections.Count > 1)
            {
				intersections.Sort();
            }

			return intersections;
		}			

		/// <summary>
		/// Each polygon is cut independently, and polygons that are not cut pass through unchanged.
		/// All intersection points are gathered so that SyncVertexInsertions can also split the
		/// same edges in neighbouring polygons that share them. This keeps shared edges made of the
		/// same vertex indices. When nothing is cut, Polygons is left as it was and false is
		/// returned.
		/// </summary>
		public virtual bool CutPolygons(Point lineStart, Point lineEnd, bool simplify)
        {
			List<RegionPolygon> newPolygons = new List<RegionPolygon>();
			List<RegionPolygon> uncutPolygons = new List<RegionPolygon>();

			bool success = false;
			List<EdgeIntersectionPoint> allIntersections = new List<EdgeIntersectionPoint>();

			foreach (RegionPolygon polygon in Polygons)
			{
				List<RegionPolygon> cutResult = CutPolygon(polygon, lineStart, lineEnd, simplify, allIntersections);
				if (cutResult != null)
				{
					newPolygons.AddRange(cutResult);
					success = true;
				}
				else
				{
					uncutPolygons.Add(polygon);
					newPolygons.Add(polygon);
				}
			}

			if (success)
			{
				SyncVertexInsertions(allIntersections, newPolygons);

				// The whole collection is replaced in one pass so the cut pieces take the place of
				// their source polygons.
				Polygons.Clear();
				foreach (RegionPolygon p in newPolygons)
				{
					Polygons.Add(p);
				}

				if (simplify)
                {
					OptimizeVertices();
                }

				return true;
			}

			return false;
		}

		/// <summary>
		/// Consecutive duplicate indices are removed from the source polygon first; this changes
		/// the passed polygon in place. A null result from cleanEdgesOfIntersections means this
		/// polygon is not cut, and in that case no vertices have been added yet. Otherwise each
		/// intersection point is appended to Vertices and remembers its new index.
		/// </summary>
		public List<RegionPolygon> CutPolygon(RegionPolygon polygon, Point lineStart, Point lineEnd, bool simplify, List<EdgeIntersectionPoint> allIntersections = null)
		{
			RemoveDummyPoints(polygon);

			// Small correction to always have the left point before the right point for lines that aren't entirely vertical
			if (lineStart.X > lineEnd.X || (lineStart.X == lineEnd.X && lineStart.Y > lineEnd.Y))
			{
				Point temp = lineStart;
				lineStart = lineEnd;
				lineEnd = temp;
			}

			List<EdgeIntersectionPoint> intersections = CalcIntersections(polygon, lineStart, lineEnd);
			intersections = cleanEdgesOfIntersections(intersections, lineStart, lineEnd, polygon.GetPointsList(Vertices));
			if (intersections == null) { return null; }

			foreach (EdgeIntersectionPoint i in intersections)
			{
				int index = Vertices.Count;
				i.VertexIndex = index;
				Vertices.Add(i.Point);
			}

			if (allIntersections != null)
			{
				allIntersections.AddRange(intersections);
			}

			List<RegionPolygon> result = new List<RegionPolygon>();
			// Maps each open piece to the intersection vertex at which the walk will come back
			// into it. When a later entry point equals that value, the walk continues in the same
			// piece instead of starting a new one.
			Dictionary<RegionPolygon, int> crossbacks = new Dictionary<RegionPolygon, int>();

			RegionPolygon current = new RegionPolygon();
			result.Add(current);
			for (int i = 0; i < polygon.Count; i++)
			{
				int point = polygon[i];

				int next;
				if (i < polygon.Count - 1)
				{
					next = polygon[i + 1];
				}
				else
				{
					next = polygon[0];
				}

				current.Add(point);

				// When edge i holds an entry point, the current piece is closed at that point and
				// the partner crossback is remembered for it. The walk then continues in the piece
				// waiting for this entry, or in a new piece. The entry point is added to both
				// pieces, so they share the cut vertex. A non-null entry is expected to come with
				// a non-null crossback.
				EdgeIntersectionPoint entry = GetIntersection(intersections, i, out EdgeIntersectionPoint crossback);
				if (entry != null)
                {
					current.Add(entry.VertexIndex);

					crossbacks.Remove(current);
					crossbacks[current] = crossback.VertexIndex;

					RegionPolygon existing = findPolygonByCrossback(crossbacks, entry.VertexIndex);
					if (existing != null)
                    {
						current = existing;
					} else
                    {
						current = new RegionPolygon();
						result.Add(current);
					}

					current.Add(entry.VertexIndex);
				}

			}

			// Pieces can end with the same intersection index they started with or hold it twice
			// in a row; this removes those repeats.
			foreach (RegionPolygon poly in result)
            {
				RemoveDummyPoints(poly);
			}

			return result;
		}

		/// <summary>
		/// A linear search by value over the dictionary. With several matches, the first one in
		/// dictionary enumeration order is returned.
		/// </summary>
		private RegionPolygon findPolygonByCrossback(Dictionary<RegionPolygon, int> crossbacks, int crossback)
        {
			foreach (RegionPolygon p in crossbacks.Keys)
			{
				if (crossbacks[p] == crossback)
				{
					return p;
				}
			}
			return null;
		}

		/// <summary>
		/// Every intersection is applied to every polygon. Pieces that already contain an
		/// intersection no longer have the original edge, so they are left unchanged by it.
		/// </summary>
		public static void SyncVertexInsertions(IEnumerable<EdgeIntersectionPoint> intersections, IEnumerable<RegionPolygon> uncutPolygons)
        {
			foreach (RegionPolygon polygon in uncutPolygons)
			{
				foreach (EdgeIntersectionPoint point in intersections)
				{
					SyncVertexInsertion(point, polygon);
				}
			}
		}

		/// <summary>
		/// The polygon is rebuilt with the intersection index placed after each edge that matches
		/// EdgeStart/EdgeEnd in either direction. Example: [4,5,6] with an edge 6-5 and VertexIndex
		/// 9 becomes [4,5,9,6]. The polygon is replaced only when the count grew.
		/// </summary>
		public static void SyncVertexInsertion(EdgeIntersectionPoint intersection, RegionPolygon polygon)
        {
			int currentVertexIndex, nextVertexIndex;

			RegionPolygon newPolygon = new RegionPolygon();
			for (int i = 0; i < polygon.Count; i++)
			{
				currentVertexIndex = polygon[i];
				if (i < polygon.Count - 1)
				{
					nextVertexIndex = polygon[i + 1];
				}
				else
				{
					nextVertexIndex = polygon[0];
				}

				newPolygon.Add(currentVertexIndex);
				if (intersection.EdgeStart == currentVertexIndex && intersection.EdgeEnd == nextVertexIndex)
				{
					newPolygon.Add(intersection.VertexIndex);
				}
				else if (intersection.EdgeStart == nextVertexIndex && intersection.EdgeEnd == currentVertexIndex)
				{
					newPolygon.Add(intersection.VertexIndex);
				}
			}

			if (newPolygon.Count != polygon.Count)
			{
				polygon.Clear();
				foreach (int i in newPolygon)
				{
					polygon.Add(i);
				}
			}
		}

		/// <summary>
		/// Reports whether the last moved vertex now lies within the identity distance of any other
		/// vertex, which is what OptimizeVertices would merge. An out-of-range index reports false.
		/// </summary>
		public bool CouldOptimizeLastMovedVertex()
		{
			int index = LastMovedVertex;
			if (index < 0 || index >= VertexCount) { return false; }
			Point point = Vertices[index];

			for (int i = 0; i < VertexCount; i++)
			{
				if (i != index)
				{
					Point otherPoint = Vertices[i];
					if (areEqual(point, otherPoint)) { return true; }
				}
			}
			return false;
		}

		/// <summary>
		/// This is an O(n²) scan over all vertex pairs. It falls back to each polygon's own
		/// CouldOptimize check when no near-duplicate points exist.
		/// </summary>
		public bool CouldOptimizeVertices()
		{
			for (int i = 0; i < Vertices.Count; i++)
			{
				Point point1 = Vertices[i];
				for (int j = i + 1; j < Vertices.Count; j++)
				{
					if (areEqual(point1, Vertices[j])) { return true; }
				}
			}

			return Polygons.Any(p => p.CouldOptimize());

		}

		public bool OptimizeVertices(bool ignoreGeometryErrors = false)
		{
			// Validity is recorded before any merge. This call may already reverse the winding of
			// counter-clockwise polygons, even when the method later returns false.
			GeometryValidityErrors validityError = IsGeometryValidAndTryFix();

			List<vertexSwap> vertexSwaps = new List<vertexSwap>();
			Dictionary<int, int> oldNewVertices = new Dictionary<int, int>();

			// For each pair i < j of near-equal points, references to j are redirected to a lower
			// index, and each rewritten slot is recorded so it can be undone.
			for (int i = 0; i < Vertices.Count; i++)
			{
				Point point1 = Vertices[i];
				for (int j = i + 1; j < Vertices.Count; j++)
				{
					Point point2 = Vertices[j];
					if (areEqual(point1, point2))
					{
						int oldIndex = j;
						// Follows an existing redirect so chains collapse onto the lowest index.
						// Example: if vertices 1, 3 and 5 coincide, 3 maps to 1 and 5 maps to 1.
						// The later pair (3,5) then reuses 5's target 1 instead of creating a new
						// mapping.
						int newIndex = oldNewVertices.TryGetValue(i, out int target) ? target : i;
						if (oldNewVertices.ContainsKey(j))
						{
							// Detected existing vertex swap chain, using the new vertex instead
							newIndex = oldNewVertices[j];
						}
						else
						{
							oldNewVertices.Add(j, newIndex);
						}

						// Always swap towards lower index
						vertexSwaps.AddRange(swapVertex(oldIndex, newIndex));
					}
				}
			}

			// With no duplicates, the polygons and vertex list are left untouched.
			if (oldNewVertices.Count == 0) { return false; }

			// Optimize all polygons
			// Clone current polygons
			Dictionary<RegionPolygon, RegionPolygon> polyBackup = new();
			// Clone those that changed for restoring (because Optimize returns true if polygon was optimized,
			// but the original polygon data has been modified)
			List<(RegionPolygon Original, RegionPolygon Backup)> optimizedPolyBackup = new();
			List<RegionPolygon> polygonOrder = new(Polygons);
			foreach (RegionPolygon polygon in Polygons)
			{
				RegionPolygon clone = polygon.Clone();
				polyBackup[polygon] = clone;
				// Each polygon is backed up before Optimize runs, because Optimize changes the
				// polygon in place. Polygons for which it reports a change are then taken out of
				// Polygons.
				if (polygon.Optimize())
                {
					optimizedPolyBackup.Add((polygon, clone));
				}
			}
			// Remove those that changed
			foreach ((RegionPolygon polygon, RegionPolygon cloned) in optimizedPolyBackup)
            {
				Polygons.Remove(polygon);
            }

			// Check geometry, restore original if new contains errors.

			if (!ignoreGeometryErrors && validityError == GeometryValidityErrors.VALID && IsGeometryValidAndTryFix() != GeometryValidityErrors.VALID)
			{
				// Restore backup
				foreach (var backup in polyBackup)
				{
					backup.Key.ReplaceVertices(backup.Value);
				}
				// Restore optimized
				foreach ((RegionPolygon optimized, RegionPolygon backup) in optimizedPolyBackup)
				{
					// Removed polygons are reinserted at their original positions in the order
					// they were found, so earlier positions are filled before later ones and the
					// original order returns.
					Polygons.Insert(polygonOrder.IndexOf(optimized), optimized);
				}
				// Restore old vertex indices
				vertexSwaps.Reverse();
				foreach (vertexSwap swap in vertexSwaps)
				{
					Polygons[swap.partIndex][swap.vertexIndex] = swap.oldIndex;
				}
				return false;
			}

			// Clean geometry
			const double normalThreshold = 0.001;
			// Colinear points are removed only after the rollback test, using a small fixed
			// threshold of 0.001.
			for (int i = 0; i < Polygons.Count; i++)
			{
				RemoveDummyPoints(Polygons[i]);
				CleanPolygon(i, normalThreshold);
			}

			// Actually remove vertices
			HashSet<int> vertices = new HashSet<int>();
			for (int i = 0; i < VertexCount; i++)
			{
				vertices.Add(i);
			}
			// Remove all vertices that are referenced by polygons from list
			foreach (RegionPolygon polygon in Polygons)
			{
				foreach (int v in polygon)
				{
					vertices.Remove(v);
				}
			}
			// union with optimized vertices
			vertices.UnionWith(oldNewVertices.Keys);
			List<int> vertexList = new List<int>(vertices);
			vertexList.Sort();
			// Iterate all vertices to delete from smallest to greatest index
			int upValue = 0;
			for (int i = 0; i < vertexList.Count; i++)
			{
				int index = vertexList[i] - upValue;
				DeleteVertex(index, true);
				upValue++; // To account for each deletion
			}

			// If the moved vertex was merged away, it now refers to the vertex it merged into. If
			// it was deleted as unreferenced, it falls back to 0.
			if (oldNewVertices.TryGetValue(LastMovedVertex, out int newLmv))
			{
				LastMovedVertex = newLmv;
			}
			else if (vertices.Contains(LastMovedVertex))
			{
				LastMovedVertex = 0;
			}

			return true;
		}

		/// <summary>
		/// Rewrites every slot holding oldVertex across all polygons and yields one record per
		/// rewrite. Nothing changes until the result is enumerated.
		/// </summary>
		private IEnumerable<vertexSwap> swapVertex(int oldVertex, int newVertex)
		{
			for (int iPoly = 0; iPoly < Polygons.Count; iPoly++)
			{
				RegionPolygon polygon = Polygons[iPoly];
				for (int i = 0; i < polygon.Count; i++)
				{
					if (polygon[i] == oldVertex)
					{
						polygon[i] = newVertex;
						yield return new vertexSwap(iPoly, i, oldVertex, newVertex);
					}
				}
			}
		}

		private bool areEqual(Point point1, Point point2)
		{
			return areEqual(point1, point2, VERTEX_IDENTITY_DISTANCE2);
		}

		/// <summary>
		/// Both sides are squared, so identityDistance2 must be given as a squared distance.
		/// </summary>
		private bool areEqual(Point point1, Point point2, double identityDistance2)
		{
			double dx = point1.X - point2.X;
			double dy = point1.Y - point2.Y;
			if (dx * dx + dy * dy <= identityDistance2) { return true; }
			return false;
		}

		/// <summary>
		/// Returns the first two polygons, in collection order, that contain the edge. The result
		/// is true only when both are found. polygon1 alone being set means the edge belongs to a
		/// single polygon.
		/// </summary>
		public bool GetPolygonsSharingEdge(int vertex1, int vertex2, out RegionPolygon polygon1, out RegionPolygon polygon2)
		{
			polygon1 = null;
			polygon2 = null;

			foreach (RegionPolygon polygon in this.Polygons)
			{
				if (polygon.ContainsEdge(vertex1, vertex2))
				{
					if (polygon1 == null)
					{
						polygon1 = polygon;
					}
					else
					{
						polygon2 = polygon;
						break;
					}

				}

			}

			return polygon1 != null && polygon2 != null;
		}

		public virtual bool DeleteEdge(int vertex1, int vertex2)
		{
			bool result = DeleteEdge(vertex1, vertex2, out _);
			return result;
		}

		/// <summary>
		/// Sends the exception to telemetry together with the edge, the vertex count, and the first
		/// 100 indices of each polygon. Both polygons must be non-null.
		/// </summary>
		private void reportPolygonException(Exception ex, int vertex1, int vertex2, RegionPolygon polygon1, RegionPolygon polygon2, object situation)
        {
			TrackException(ex, true,
				("situation", situation),
				("vertex1", vertex1), 
				("vertex2", vertex2),
				("VertexCount", VertexCount),
				("Count1", polygon1.Count),
				("polygon1 take 100", string.Join(", ", polygon1.Take(100).Select(v => v.ToString()))),
				("Count2", polygon2.Count),
				("polygon2 take 100", string.Join(", ", polygon2.Take(100).Select(v => v.ToString()))));
		}

		/// <summary>
		/// An edge in only one polygon is removed from it, or the whole polygon is dropped when it
		/// has three or fewer entries. An edge shared by two polygons is dissolved by merging them
		/// into polygon1. In every successful case, vertices left unreferenced are deleted
		/// afterwards.
		/// </summary>
		public virtual bool DeleteEdge(int vertex1, int vertex2, out RegionPolygon polygon1)
		{
			// In order to delete an edge, the function must find the polygon(s) the edge belongs to.
			bool sharedEdge = GetPolygonsSharingEdge(vertex1, vertex2, out polygon1, out RegionPolygon polygon2);

			// If the polygon is missing, the edge wasn't found, and no deleting happens
			if (polygon1 == null) { return false; }

			if (!sharedEdge)
			{
				// If it turns out the polygon contains exactly 3 vertices
				// (and thus this edge would make it 2 vertices) the polygon is simply deleted completely.
				if (polygon1.Count <= 3)
				{
					Polygons.Remove(polygon1);
					polygon1 = null;
				}
				else
				{
					// Otherwise the regular DeleteEdge function is called.
					polygon1.DeleteEdge(vertex1, vertex2); 
				}
				this.deleteUnreferencedVertices();
				return true;
			}

			// Otherwise it merges the two polygons only after deleting the edge

			List<int> newVertices = new List<int>();
			// polygon1 is copied entry by entry. At the shared edge, polygon2's vertices between
			// the edge ends are spliced in, going around polygon2 from the position getIndexAfter
			// gives for the edge start.
			for (int i = 0; i < polygon1.Count; i++)
			{
				int oldPolygon1ArrayIndex1;
				int oldPolygon1ArrayIndex2;
				try
				{
					oldPolygon1ArrayIndex1 = polygon1[i];
					oldPolygon1ArrayIndex2 = polygon1[i < (polygon1.Count - 1) ? (i + 1) : 0];
				}
				catch (ArgumentOutOfRangeException ex)
				{
					reportPolygonException(ex, vertex1, vertex2, polygon1, polygon2, $"i = {i}");
					return false;
				}
				newVertices.Add(oldPolygon1ArrayIndex1);
				if ((oldPolygon1ArrayIndex1 == vertex1 && oldPolygon1ArrayIndex2 == vertex2) ||
						(oldPolygon1ArrayIndex2 == vertex1 && oldPolygon1ArrayIndex1 == vertex2))
				{

					// Edge detected.
					// Insert vertices of polygon2 into this polygon until the second edge vertex was reached.
					
					int j = 0;
					
					try
					{
						j = polygon2.getIndexAfter(oldPolygon1ArrayIndex1);
						if(j < 0)
						{
							reportPolygonException(new ArgumentOutOfRangeException("Index after edge start"), 
								                   vertex1, vertex2, polygon1, polygon2, $"i = {i}, j = {j}");
							return false;
						}
						// The walk wraps at the end of polygon2 and stops at the edge end, which
						// polygon1's own copy adds next. Example: if the start slot is the one
						// after 1 in [1,4,5,2], merging with [0,1,2,3] at edge 1-2 gives
						// [0,1,4,5,2,3].
						while (polygon2[j] != oldPolygon1ArrayIndex2)
						{
							newVertices.Add(polygon2[j]);
							j++;
							if (j >= polygon2.Count) { j = 0; }
						}
					}
					catch (ArgumentOutOfRangeException ex)
					{
						reportPolygonException(ex, vertex1, vertex2, polygon1, polygon2, $"i = {i}, j = {j}");
						return false;
					}
				}
			}

			// Already remove the second polygon now.
			Polygons.Remove(polygon2);

			// Then replace the array first polygon
			if (polygon1.ReplaceVertices(newVertices))
			{
				Polygons.Remove(polygon1);
				polygon1 = null;
			}

			deleteUnreferencedVertices();

			return true;
		}

		/// <summary>
		/// The index is not advanced after a deletion, because the next vertex has shifted into the
		/// same slot. An unreferenced vertex belongs to no polygon, so DeleteVertex's checks do not
		/// block it.
		/// </summary>
		private bool deleteUnreferencedVertices()
		{
			int index = 0;
			bool deletedSomething = false;
			while (index < Vertices.Count)
			{
				if (countVertexPolygonReferences(index) == 0)
				{
					DeleteVertex(index); 
					deletedSomething = true;
				}
				else
				{
					index++;
				}
			}
			return deletedSomething;
		}

		private int countVertexPolygonReferences(int vertex)
		{
			int count = 0;
			foreach (RegionPolygon polygon in this.Polygons)
			{
				if (polygon.ContainsVertex(vertex)) { count++; }
			}
			return count;
		}

		private List<RegionPolygon> getVertexPolygonReferences(int vertex)
		{
			List<RegionPolygon> polygons = new List<RegionPolygon>();

			foreach (RegionPolygon polygon in this.Polygons)
			{
				if (polygon.ContainsVertex(vertex)) { polygons.Add(polygon); }
			}

			return polygons;
		}

		/// <summary>
		/// Returns each edge touching the vertex as an ordered pair in polygon direction. Example:
		/// [0,1,2,3] with vertex 0 gives {0,1} and the closing edge {3,0}.
		/// </summary>
		private List<int[]> getVertexEdgeReferences(RegionPolygon polygon, int vertex)
		{
			List<int[]> references = new List<int[]>();

			for (int i = 0; i < polygon.Count; i++)
			{
				int vertex1 = polygon[i];
				int vertex2 = (i < polygon.Count - 1 ? polygon[i + 1] : polygon[0]);
				if (vertex1 == vertex || vertex2 == vertex)
				{
					references.Add(new int[] { vertex1, vertex2 });
				}
			}

			return references;
		}

		/// <summary>
		/// Removes an index repeated in the next slot, then a last entry that equals the first.
		/// Example: [4,4,5,6,4] becomes [4,5,6,4] after the first pass and [4,5,6] after the
		/// closing check.
		/// </summary>
		protected void RemoveDummyPoints(RegionPolygon polygon)
		{
			// Pairs by themself
			int point;
			int pointCount = polygon.Count;
			for (int i = 0; i < pointCount - 1; i++)
			{
				int pointEntry = polygon[i];
				point = polygon[i + 1];
				if (pointEntry == point)
				{
					polygon.RemoveAt(i);
					pointCount--;
				}
			}

			// First and last
			if (pointCount > 1)
			{
				if (polygon[0] == polygon[pointCount - 1])
				{
					polygon.RemoveAt(pointCount - 1);
				}
			}
		}

		private void removeDummyEdges(RegionPolygon polygon)
		{
			if (polygon.Count <= 3) { return; }
			int point = -1, point1 = -1;
			int point2;
			int foundIndex;

			do
			{
				foundIndex = -1;

				for (int i = 0; i < polygon.Count; i++)
				{
					point = (i == 0 ? polygon[polygon.Count - 1] : polygon[i - 1]);
					point1 = polygon[i];
					point2 = (i == polygon.Count - 1 ? polygon[0] : polygon[i + 1]);

					if (point == point2)
					{
						foundIndex = i;
						break;
					}
				}

				if (foundIndex != -1)
				{
					polygon.RemoveAt(foundIndex);
					polygon.RemoveAt(foundIndex);
					if (countVertexPolygonReferences(point1) == 0)
					{
						DeleteVertex(point1);
						if (point > point1) { point--; }
					}
					if (countVertexPolygonReferences(point) == 0)
					{
						DeleteVertex(point);
					}
				}

			} while (foundIndex != -1);
		}

		/// <summary>
		/// Covers every vertex in the list, including ones no polygon uses. An empty list returns
		/// false with min at MaxValue and max at MinValue.
		/// </summary>
		public bool GetExtent(out double minX, out double minY, out double maxX, out double maxY)
		{
			minX = double.MaxValue;
			minY = double.MaxValue;
			maxX = double.MinValue;
			maxY = double.MinValue;

			if (Vertices.Count == 0) { return false; }

			foreach (Point point in this.Vertices)
			{
				if (point.X > maxX) { maxX = point.X; }
				if (point.X < minX) { minX = point.X; }
				if (point.Y > maxY) { maxY = point.Y; }
				if (point.Y < minY) { minY = point.Y; }
			}

			return true;
		}

		/// <summary>
		/// Checks whether a polygon contains a certain point.
		/// </summary>
		/// <param name="x">X-coordinate of the point</param>
		/// <param name="y">Y-coordinates of the point</param>
		/// <param name="polygon">Polygon to check</param>
		/// <returns>True if the polygon contains the point; otherwise return false</returns>
		public bool IsPointInPolygon(double x, double y, RegionPolygon polygon)
		{
			return PolygonMath.PointInPolygon(polygon.GetPoints(Vertices), new Point(x, y));
		}

		/// <summary>
		/// Measures distance to each polygon's outline, closed by repeating its first point, and
		/// keeps the minimum. A point inside a polygon therefore gets its distance to the border,
		/// not zero. With no vertices or polygons, the result is infinity.
		/// </summary>
		public override double GetDistanceTo(Point point)
        {
            double distance = double.PositiveInfinity;
            if (VertexCount == 0 || Polygons == null || Polygons.Count == 0) return distance;
			foreach (RegionPolygon poly in Polygons)
            {
				List<Point>  pl = poly.GetPointsList(Vertices);
				double d = PolyLineUtils.DistanceToLine(pl.Append(pl[0]), point);
				if (d < distance) distance = d;
			}

			return distance;
		}

		/// <summary>
		/// The first polygon in collection order that contains the point is returned, or null when
		/// none does.
		/// </summary>
		public RegionPolygon FindPolygonByPoint(double x, double y)
		{
			foreach (RegionPolygon polygon in Polygons)
			{
				if (IsPointInPolygon(x, y, polygon)) { return polygon; }
			}

			return null;
		}

		/// <summary>
		/// Only the vertices are tested against the container; edges are not. Once one vertex is
		/// outside, the &amp;&amp; skips the remaining PointInPolygon calls. A polygon with no
		/// entries counts as contained.
		/// </summary>
		public bool IsPolygonInPolygon(RegionPolygon polygon, RegionPolygon containerPolygon)
		{
			Point[] containerPoints = containerPolygon.GetPoints(Vertices);
			bool containsAll = true;

			for (int i = 0; i < polygon.Count; i++)
			{
				Point point = Vertices[polygon[i]];
				containsAll = containsAll && PolygonMath.PointInPolygon(containerPoints, point);
			}

			return containsAll;
		}

		public bool IsPolygonInPolygons(RegionPolygon polygon, IEnumerable<RegionPolygon> containerPolygons)
		{
			foreach (RegionPolygon containerPolygon in containerPolygons)
			{
				// Comparing by reference keeps a polygon from counting as contained in itself.
				if (containerPolygon != polygon && IsPolygonInPolygon(polygon, containerPolygon)) { return true; }
			}

			return false;
		}
		
		public bool IsPolygonCrossingPolygon(RegionPolygon polygon, RegionPolygon polygon2)
		{

			for (int i = 0; i < polygon.Count; i++)
			{
				int p1 = polygon[i];
				int p2 = (i < polygon.Count - 1 ? polygon[i + 1] : polygon[0]);

				Point point1 = Vertices[p1];
				Point point2 = Vertices[p2];

				for (int j = 0; j < polygon2.Count; j++)
				{

					int q1 = polygon2[j];
					int q2 = (j < polygon2.Count - 1 ? polygon2[j + 1] : polygon2[0]);

					Point point3 = Vertices[q1];
					Point point4 = Vertices[q2];

					// Edges sharing a vertex index or an exact coordinate are skipped, so polygons
					// that touch at a shared vertex or edge do not count as crossing.
					bool differentVertices = (p1 != q1 && p1 != q2 && p2 != q1 && p2 != q2);
					bool pointCoincidence = (point1 == point3 || point1 == point4 || point2 == point3 || point2 == point4);

					if (differentVertices && !pointCoincidence)
					{
						if (CalcIntersection(point1, point2, point3, point4, out _))
						{
							return true;
						}
					}

				}
			}

			// Checking the rare case that both polygons consist of the same vertices
			int[] vertices1 = (new HashSet<int>(polygon)).ToArray();
			int[] vertices2 = (new HashSet<int>(polygon2)).ToArray();
			vertices1.Sort();
			vertices2.Sort();
			if (vertices1.SequenceEqual(vertices2)) { return true; }

			return false;
			
		}

		public bool IsPolygonCrossingItself(RegionPolygon polygon)
		{

			for (int i = 0; i < polygon.Count; i++)
			{
				int p1 = polygon[i];
				int p2 = (i < polygon.Count - 1 ? polygon[i + 1] : polygon[0]);

				Point point1 = Vertices[p1];
				Point point2 = Vertices[p2];

				// Only later edges are compared, so each pair is tested once. Neighbouring edges
				// share an index and are skipped.
				for (int j = i + 1; j < polygon.Count; j++)
				{

					int q1 = polygon[j];
					int q2 = (j < polygon.Count - 1 ? polygon[j + 1] : polygon[0]);

					Point point3 = Vertices[q1];
					Point point4 = Vertices[q2];

					bool differentVertices = (p1 != q1 && p1 != q2 && p2 != q1 && p2 != q2);
					bool pointCoincidence = (point1 == point3 || point1 == point4 || point2 == point3 || point2 == point4);

					if (differentVertices && !pointCoincidence)
					{
						if (CalcIntersection(point1, point2, point3, point4, out Point intersection))
						{
							return true;
						}
					}

				}
			}

			return false;
		}

		/// <summary>
		/// List positions stand in for vertex indices here, so identity comes from position, and
		/// neighbouring edges are skipped by shared position.
		/// </summary>
		public static bool IsPolygonCrossingItself(List<Point> polygon)
		{

			for (int i = 0; i < polygon.Count; i++)
			{
				int p1 = i;
				int p2 = (i < polygon.Count - 1 ? i + 1 : 0);

				Point point1 = polygon[p1];
				Point point2 = polygon[p2];

				for (int j = i + 1; j < polygon.Count; j++)
				{

					int q1 = j;
					int q2 = (j < polygon.Count - 1 ? j + 1 : 0);

					Point point3 = polygon[q1];
					Point point4 = polygon[q2];

					bool differentVertices = (p1 != q1 && p1 != q2 && p2 != q1 && p2 != q2);
					bool pointCoincidence = (point1 == point3 || point1 == point4 || point2 == point3 || point2 == point4);

					if (differentVertices && !pointCoincidence)
					{
						if (CalcIntersection(point1, point2, point3, point4, out Point intersection))
						{
							return true;
						}
					}

				}
			}

			return false;
		}

		public bool IsPolygonClockwise(RegionPolygon polygon)
		{
			return PolygonUtils.IsClockwise(polygon.GetPoints(Vertices));
		}

		public bool PolygonContainsInvalidPoints(RegionPolygon polygon)
        {
			return PolygonMath.PolygonContainsInvalidPoints(new List<Point>(polygon.GetPoints(Vertices)));
        }

		public static bool PolygonContainsInvalidPoints(List<Point> polygon)
		{
			return PolygonMath.PolygonContainsInvalidPoints(polygon);
		}

		/// <summary>
		/// Polygons are checked in order, and the first error found is returned. Null collections
		/// count as valid. The only repair made is reversing a counter-clockwise polygon, and the
		/// reversal is undone if the polygon is still not clockwise. Polygons checked before an
		/// error may therefore already have been reversed.
		/// </summary>
		public virtual GeometryValidityErrors IsGeometryValidAndTryFix()
		{
			if (Vertices == null || Polygons == null) { return GeometryValidityErrors.VALID; }

			int polygonCount = Polygons.Count;

			for (int i = 0; i < polygonCount; i++)
			{
				RegionPolygon p1 = Polygons[i];
				if (p1.Count == 0)
				{
					return GeometryValidityErrors.MISSING_VERTICES;
				}

				// Polygons mustn't cross each other.
				for (int j = i + 1; j < polygonCount; j++)
				{

					if (IsPolygonCrossingPolygon(p1, Polygons[j]))
					{
						return GeometryValidityErrors.POLYGON_CROSSING;
					}
				}

				// Polygons themselves mustn't cross themselves.

				if (IsPolygonCrossingItself(p1)) { return GeometryValidityErrors.SELF_CROSSING; }

				// No polygon may be fully surrounded by another polygon.

				if (IsPolygonInPolygons(p1, Polygons))
				{
					return GeometryValidityErrors.SURROUNDED_POLYGON;
				}

				// All polygons must be clockwise.

				if (!IsPolygonClockwise(p1))
				{
					p1.ReverseWinding();
					if (!IsPolygonClockwise(p1))
					{
						p1.ReverseWinding();
						return GeometryValidityErrors.NON_CLOCKWISE;
					}
				}

				// All polygons must not include NaN or Infinity values
				if (PolygonContainsInvalidPoints(p1))
				{
					return GeometryValidityErrors.INVALID_VALUES;
				}
			}

			return GeometryValidityErrors.VALID;
		}

		/// <summary>
		/// Cleans a geometry.
		/// </summary>
		/// <param name="threshold">Threshold to consider a point colinear and remove it</param>
		/// <returns>True if the geometry has been altered, otherwise False</returns>
		public virtual bool Clean(double threshold)
		{
			bool changed = false;
			for (int i = 0; i < Polygons.Count; i++)
			{
				RegionPolygon p = Polygons[i];
				RemoveDummyPoints(p);
				if (CleanPolygon(i, threshold)) { changed = true; }
			}

			// Merging runs after per-polygon cleaning so that it works on the reduced point set. A
			// single "Geometry" notification covers both steps.
			changed |= OptimizeVertices();

			if (changed) { OnPropertyChanged("Geometry"); }

			return changed;
		}

		protected virtual bool CleanPolygon(int polygonIndex, double threshold)
		{
			bool cleaned = false;
			bool again = true;

			while (again)
			{
				again = false;

				RegionPolygon p = Polygons[polygonIndex];
				if (p.Count <= 3) { return cleaned; }

				for (int j = 0; j < p.Count; j++)
				{
					int previous = j > 0 ? j - 1 : p.Count - 1;
					int current = j;
					int next = j < p.Count - 1 ? j + 1 : 0;
					Point pV = Vertices[p[previous]];
					Point cV = Vertices[p[current]];
					Point nV = Vertices[p[next]];
					if (PolyLineUtils.IsColinear(cV, pV, nV, threshold) && DeleteVertex(p[current]))
					{
						cleaned = true;
						again = true;
						break;
					}
				}
			}

			return cleaned;
		}

		public List<Point> GetRegionPolygonPoints(RegionPolygon polygon)
		{
			return polygon.GetPointsList(Vertices);
		}

		/// <summary>
		/// The bounds are seeded with the first point, so the else-if branches never miss a
		/// minimum. Example: (1,5) and (4,2) give Rect(1,2,3,3). A null or empty list gives
		/// Rect.Empty.
		/// </summary>
		public static Rect GetExtent(List<Point> vertices)
		{
			if (vertices == null || vertices.Count == 0) { return Rect.Empty; }

			double minX = vertices[0].X;
			double maxX = minX;
			double minY = vertices[0].Y;
			double maxY = minY;

			foreach (Point v in vertices)
			{
				if (v.X > maxX) 
					maxX = v.X; 
				else if (v.X < minX) 
					minX = v.X;
				if (v.Y > maxY)
					maxY = v.Y;
				else if (v.Y < minY)
					minY = v.Y;
			}

			return new Rect(minX, minY, maxX - minX, maxY - minY);
		}

		#endregion
	}
}
