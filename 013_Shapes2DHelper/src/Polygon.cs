/*
 * Models a polygon with an outer ring of WPF Points, optional inner rings, a bounding box, UTM
 * zone fields and attributes. Construction feeds each point through AddPoint to grow the bounding
 * box, removes repeated edges in cleanPolygon, then forces clockwise winding. The signed area
 * comes from the shoelace formula and is cached in __signedArea. AddPoint, the PolyCoords setter,
 * AddInnerRing and the winding setter clear that cache, so the next read recomputes it, and the
 * area and winding properties read from it.
 */
using CommonLib.HelperCode;
using CommonLib.Models;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Shapes2DHelper
{
	public class Polygon : IHasUtmZoneUtmNs
	{ 
		public Polygon(IEnumerable<Point> polyPoints)
		{
			PolygonExt(polyPoints.ToArray());
		}
		public Polygon(List<Point> polyPoints)
		{
			PolygonExt(polyPoints.ToArray());
		}

		public Polygon(Point[] polyPoints)
		{
			PolygonExt(polyPoints);
		}


		/// <summary>
		/// The bounding box is built from all input points, including any that cleanPolygon later
		/// drops. Winding is set after cleaning, so the reversal acts on the final ring.
		/// </summary>
		public void PolygonExt(Point[] polyPoints)
		{
			foreach (Point point in polyPoints)
			{
				AddPoint(point);
			}

			cleanPolygon();

			WindingDirCW = true;
		}

		/// <summary>
		/// Keeps a point unless it already appears past index 0 and the point before that earlier
		/// copy equals the input's previous point, which drops an edge walked a second time.
		/// Example: A,B,C,B,C gives A,B,C,B, because the last C repeats edge B-C. Copies of the
		/// first point are always kept, and UnclosePolygon is then applied to the new list.
		/// </summary>
		private void cleanPolygon()
		{
			List<Point> cleanPoly = new List<Point>() { PolyCoords[0] };
			for (int i = 1; i < PolyCoords.Count; i++)
			{
				if (!cleanPoly.Contains(PolyCoords[i]) ||
					cleanPoly.IndexOf(PolyCoords[i]) == 0 ||
					(cleanPoly[cleanPoly.IndexOf(PolyCoords[i]) - 1] != PolyCoords[i - 1]))
				{
					cleanPoly.Add(PolyCoords[i]);
				}
			}
			cleanPoly.UnclosePolygon();
			PolyCoords = cleanPoly;
		}

		public int Id { get; set; } = -1;
		public string Name { get; set; } = string.Empty;
		public double Value { get; set; } = double.NaN;


		/// <summary>
		/// The first point sets all four bounds. The else-if pairs are enough because XMin never
		/// exceeds XMax.
		/// </summary>
		public void AddPoint(Point point)
		{
			if (_polyCoords == null || (_polyCoords.Count == 0))
			{
				XMin = point.X;
				XMax = point.X;
				YMin = point.Y;
				YMax = point.Y;
			}
			else
			{
				if (point.X < XMin)
					XMin = point.X;
				else if (point.X > XMax)
					XMax = point.X;
				if (point.Y < YMin)
					YMin = point.Y;
				else if (point.Y > YMax)
					YMax = point.Y;
			}

			PolyCoords.Add(point);

			__signedArea = null;
		}

		/// <summary>
		/// Sets the inner ring to counter-clockwise (positive signed area) before storing it,
		/// opposite to the outer ring.
		/// </summary>
		public void AddInnerRing(Polygon innerRingPoly)
		{
			innerRingPoly.WindingDirCW = false;
			InnerRings.Add(innerRingPoly);
			__signedArea = null;
		}

		private List<Point> _polyCoords = new List<Point>();
		public List<Polygon> InnerRings { get; set; } = new List<Polygon>();


		/// <summary>
		/// The UTM Zone. Ring geometry is assumed to be in lat/lon when zone == -1
		/// </summary>
		public int UtmZone { get; set; } = -1;
		/// <summary>
		/// Specifies the UTM North/South value. can be "N" or "S"
		/// </summary>
		public string UtmNs { get; set; } = string.Empty;



		public double XMin { get; set; }
		public double YMin { get; set; }
		public double XMax { get; set; }
		public double YMax { get; set; }
		public Rect BoundingBox => new Rect(new Point(XMin, YMin), new Point(XMax, YMax));
		/// <summary>
		/// The cached area is cleared when the list is replaced, not when the returned list is
		/// edited in place.
		/// </summary>
		public List<Point> PolyCoords
		{
			get => _polyCoords;
			set
			{
				__signedArea = null;
				_polyCoords = value;
			}
		}

		public double GrossArea
		{
			get
			{
				int count = PolyCoords.Count;
				if (count < 3)
					return 0;

				return Math.Abs(_signedArea);

			}
		}
		/// <summary>
		/// Subtracts each inner ring's gross area from the outer ring's absolute area.
		/// </summary>
		public double NetArea
		{
			get
			{
				int count = PolyCoords.Count;
				if (count < 3)
					return 0;

				if (InnerRings.Count == 0)
					return Math.Abs(_signedArea);

				double ringAreas = 0;
				foreach (var ring in InnerRings)
				{
					ringAreas += ring.GrossArea;
				}

				return Math.Abs(_signedArea) - ringAreas;

			}
		}


		private double? __signedArea = null;

		/// <summary>
		/// Computed on the first read after any change that clears the cache.
		/// </summary>
		private double _signedArea
		{
			get
			{
				if (__signedArea == null)
				{
					__signedArea = SignedPolygonArea();
				}
				return __signedArea.Value;
			}
		}

		public double TotalNodes
		{
			get
			{
				int numPoints = PolyCoords.Count;
				foreach (var ring in InnerRings)
				{
					numPoints += ring.PolyCoords.Count;
				}

				return numPoints;
			}
		}


		/// <summary>
		/// Works on copies and appends the first point when a ring is open, so the closing edge is
		/// counted without changing PolyCoords.
		/// </summary>
		public double TotalPerimeter
		{
			get
			{
				var mainRing = new List<Point>(PolyCoords);
				if (mainRing[0] != mainRing[mainRing.Count - 1])
					mainRing.Add(mainRing[0]);

				double l = PolyLineUtils.LengthOfPolyline(mainRing);

				if (InnerRings.Count > 0)
				{
					foreach (var ring in InnerRings)
					{
						var ringPoints = new List<Point>(ring.PolyCoords);
						if (ringPoints[0] != ringPoints[ringPoints.Count - 1])
							ringPoints.Add(ringPoints[0]);

						l += PolyLineUtils.LengthOfPolyline(ringPoints);
					}
				}

				return l;
			}
		}


		/// <summary>
		/// Clockwise means a negative shoelace area, as with y-up axes. Example:
		/// (0,0),(1,0),(1,1),(0,1) has area +1, so it reads false, and setting true reverses the
		/// list in place.
		/// </summary>
		public bool WindingDirCW
		{
			get => _signedArea < 0;
			set
			{
				if (WindingDirCW != value)
				{
					PolyCoords.Reverse();
					__signedArea = null;
				}
			}
		}

		#region polygon

		public double PolygonArea()
		{
			return Math.Abs(SignedPolygonArea());
		}

		/// <summary>
		/// Shoelace sum with wraparound from the last point to the first, so open and closed rings
		/// give the same result; a closing duplicate adds a zero term.
		/// </summary>
		public double SignedPolygonArea()
		{
			double sum = 0;
			int j = 0;
			for (int i = 0; i < PolyCoords.Count; i++)
			{
				if (i == PolyCoords.Count - 1)
					j = 0;
				else
					j = i + 1;
				sum = sum + (PolyCoords[i].X * PolyCoords[j].Y - PolyCoords[j].X * PolyCoords[i].Y);
			}
			return sum / 2;
		}

		public bool PointInPolygon(Point point)
		{
			return PolygonMath.PointInPolygon(PolyCoords, point);
		}

		#endregion


		public List<Tuple<string, string>> Attributes { get; set; }
	}
}
