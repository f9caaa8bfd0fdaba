/*
 * Simplifies polylines and closed rings of WPF Points, XYZPoints and Point3Ds with the
 * Douglas-Peucker method, and removes points that sit on horizontal or vertical runs. Each public
 * reduction first trims trailing copies of the first point. It then seeds a keep list with the
 * first and last remaining indices, and a private recursive helper adds the index of the farthest
 * point from each chord while that distance exceeds the tolerance. The indices are sorted and
 * their points copied out. The MaybeRing methods send input whose first and last points are equal
 * to the Ring methods, which reduce the open ring, drop the last vertex when it lies on the line
 * back to the start, and close the result again.
 */
using System;
using CommonLib.HelperCode;
using System.Windows;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Media.Media3D;


namespace Shapes2DHelper
{
	public class LineSimplifier
	{

		/// <summary>
		/// Reduces a closed ring of Points. The inner reduction trims the trailing copy of the
		/// first point, so its result is an open list. The trio (second-to-last, last, first) is
		/// then reduced on its own, and if it comes back with fewer than three points, the last
		/// vertex is within tolerance of the closing edge and is removed. Finally the first point
		/// is appended to close the ring. Lists with fewer than three points come back as the same
		/// instance.
		/// </summary>
		public static List<Point> DouglasPeuckerRingReduction(List<Point> points, double tolerance)
		{
			if (points == null || points.Count < 3)
				return points;

			points = DouglasPeuckerReduction(points, tolerance);

			// The check runs only with more than three points, so a triangle still remains after
			// removing one.
			if (points.Count > 3)
			{
				List<Point> checkCollinear = new List<Point>() { points[points.Count - 2], points[points.Count - 1], points[0] };
				var reduce = DouglasPeuckerReduction(checkCollinear.ToList(), tolerance);
				if (reduce.Count < 3)
				{
					points.RemoveAt(points.Count - 1);
				}
			}

			points.Add(points[0]);

			return points;
		}
		/// <summary>
		/// Same ring handling as DouglasPeuckerRingReduction, for XYZPoint, using the
		/// squared-distance 2D reduction.
		/// </summary>
		public static List<XYZPoint> DouglasPeuckerRingReduction2D(List<XYZPoint> points, double tolerance)
		{
			if (points == null || points.Count < 3)
				return points;

			points = DouglasPeuckerReduction2D(points, tolerance);

			if (points.Count > 3)
			{
				List<XYZPoint> checkCollinear = new List<XYZPoint>() { points[points.Count - 2], points[points.Count - 1], points[0] };
				if (DouglasPeuckerReduction2D(checkCollinear, tolerance).Count < 3)
				{
					points.RemoveAt(points.Count - 1);
				}
			}

			points.Add(points[0]);

			return points;
		}

		/// <summary>
		/// Returns a new list for fewer than three points (null stays null), otherwise picks the
		/// ring path when the first point equals the last and the open-polyline reduction when it
		/// does not.
		/// </summary>
		public static List<Point> DouglasPeuckerReductionMaybeRing(List<Point> points, double tolerance)
		{
			if (points == null || points.Count < 3)
			{
				if (points == null)
					return null;
				return points.ToList();
			}

			int firstId = 0;
			int lastId = points.Count - 1;
			if (lastId > 0)
			{
				if (points[firstId].Equals(points[lastId]))
				{
					return DouglasPeuckerRingReduction(points, tolerance);
				}
			}
			return DouglasPeuckerReduction(points, tolerance);
		}
		public static List<XYZPoint> DouglasPeuckerReduction2DMaybeRing(List<XYZPoint> points, double tolerance)
		{
			if (points == null || points.Count < 3)
			{
				if (points == null)
					return null;
				return points.ToList();
			}

			int lastId = points.Count - 1;
			if (lastId > 0)
			{
				if (points[0].Equals(points[lastId]))
				{
					return DouglasPeuckerRingReduction2D(points, tolerance);
				}
			}
			return DouglasPeuckerReduction2D(points, tolerance);
		}

		/// <summary>
		/// Returns the array of points from a simplified polyline
		/// </summary>
		/// <param name="points">Points.</param>
		/// <param name="tolerance">Tolerance.</param>
		public static List<Point> DouglasPeuckerReduction(IList<Point> points, double tolerance)
		{
			if (points == null || points.Count < 3)
			{
				if (points == null)
					return null;
				return points.ToList();
			}
			int firstPoint = 0;
			int lastPoint = points.Count - 1;
			// Skips trailing points equal to the first, so a closed input is simplified as an open
			// path; for example A,B,C,A gives lastPoint 2. If every point equals the first, the
			// loop stops at 0 and index 0 is kept twice, so two copies of the first point are
			// returned.
			while (lastPoint > 0 && (points[firstPoint].Equals(points[lastPoint])))
			{
				lastPoint--;
			}


			List<int> pointIndexsToKeep = new List<int>();

			//Add the first and last index to the keepers
			pointIndexsToKeep.Add(firstPoint);
			pointIndexsToKeep.Add(lastPoint);

			int depth = 0;
			//Now start the Douglas Peucker algorithm
			douglasPeuckerReduction(points, firstPoint, lastPoint, tolerance, ref pointIndexsToKeep, depth);

			List<Point> returnPoints = new List<Point>();
			// The recursion adds each split index before the splits of its halves, so indices
			// arrive unordered and must be sorted to keep the original point order.
			pointIndexsToKeep.Sort();
			foreach (int index in pointIndexsToKeep)
				returnPoints.Add(points[index]);

			return returnPoints;
		}

		/// <summary>
		/// Returns the array of points from a simplified polyline
		/// </summary>
		/// <param name="points">Points.</param>
		/// <param name="tolerance">Tolerance.</param>
		public static List<XYZPoint> DouglasPeuckerReduction2D(IList<XYZPoint> points, double tolerance)
		{
			if (points == null || points.Count < 3)
				return points.ToList();

			int firstPoint = 0;
			int lastPoint = points.Count - 1;
			// Unlike the Point version, trimming that would run past index 0 returns the first two
			// input points directly.
			while (points[firstPoint].Equals(points[lastPoint]))
			{
				lastPoint--;
				if (lastPoint == -1)
				{
					return new XYZPoint[] { points[0], points[1] }.ToList();
				}
			}


			List<int> pointIndexsToKeep = new List<int>();

			//Add the first and last index to the keepers
			pointIndexsToKeep.Add(firstPoint);
			pointIndexsToKeep.Add(lastPoint);

			// The helper compares squared perpendicular distances, so it is given the tolerance
			// squared; a tolerance of 0.5 becomes 0.25.
			int depth = 0;
			//Now start the Douglas Peucker algorithm
			douglasPeuckerReduction2D(points, firstPoint, lastPoint, tolerance * tolerance, ref pointIndexsToKeep, depth);

			List<XYZPoint> returnPoints = new List<XYZPoint>();
			pointIndexsToKeep.Sort();
			foreach (int index in pointIndexsToKeep)
				returnPoints.Add(points[index]);

			return returnPoints;
		}


		/// <summary>
		/// Point3D overload; it dispatches like DouglasPeuckerReductionMaybeRing, to the 3D ring or
		/// open reduction. The XYZPoint overload below does the same.
		/// </summary>
		public static List<Point3D> DouglasPeuckerReduction3DMaybeRing(IList<Point3D> points, double tolerance)
		{
			if (points == null || points.Count < 3)
			{
				if (points == null)
					return null;
				return points.ToList();
			}
			int lastId = points.Count - 1;
			if (lastId > 0)
			{
				if (points[0].Equals(points[lastId]))
				{
					return DouglasPeuckerRingReduction3D(points, tolerance);
				}
			}
			return DouglasPeuckerReduction3D(points, tolerance);
		}
		public static List<XYZPoint> DouglasPeuckerReduction3DMaybeRing(IList<XYZPoint> points, double tolerance)
		{
			if (points == null || points.Count < 3)
			{
				if (points == null)
					return null;
				return points.ToList();
			}

			int firstPoint = 0;
			int lastPoint = points.Count - 1;
			if (lastPoint > 0)
			{
				if (points[firstPoint].Equals(points[lastPoint]))
				{
					return DouglasPeuckerRingReduction3D(points, tolerance);
				}
			}
			return DouglasPeuckerReduction3D(points, tolerance);
		}

		/// <summary>
		/// 3D ring reduction. It works on the new list returned by DouglasPeuckerReduction3D, so
		/// the caller's list is left as it was, and null or short input returns null or a copy.
		/// </summary>
		public static List<XYZPoint> DouglasPeuckerRingReduction3D(IList<XYZPoint> points, double tolerance)
		{
			if (points == null || points.Count < 3)
			{
				if (points == null)
					return null;
				return points.ToList();
			}

			var retPoints = DouglasPeuckerReduction3D(points, tolerance);

			if (retPoints.Count > 3)
			{
				List<XYZPoint> checkCollinear = new List<XYZPoint>() { retPoints[retPoints.Count - 2], retPoints[retPoints.Count - 1], retPoints[0] };
				var reduce = DouglasPeuckerReduction3D(checkCollinear, tolerance);
				if (reduce.Count < 3)
				{
					retPoints.RemoveAt(retPoints.Count - 1);
				}
			}

			retPoints.Add(retPoints[0]);

			return retPoints;
		}
		public static List<Point3D> DouglasPeuckerRingReduction3D(IList<Point3D> points, double tolerance)
		{
			if (points == null || points.Count < 3)
			{
				if (points == null)
					return null;
				return points.ToList();
			}

			var retPoints = DouglasPeuckerReduction3D(points, tolerance);

			if (retPoints.Count > 3)
			{
				List<Point3D> checkCollinear = new List<Point3D>() { retPoints[retPoints.Count - 2], retPoints[retPoints.Count - 1], retPoints[0] };
				var reduce = DouglasPeuckerReduction3D(checkCollinear, tolerance);
				if (reduce.Count < 3)
				{
					retPoints.RemoveAt(retPoints.Count - 1);
				}
			}

			retPoints.Add(retPoints[0]);

			return retPoints;
		}



		/// <summary>
		/// Same steps as DouglasPeuckerReduction2D, but with squared 3D distances; the XYZPoint
		/// overload below is identical in structure.
		/// </summary>
		public static List<Point3D> DouglasPeuckerReduction3D(IList<Point3D> points, double tolerance)
		{
			if (points == null || points.Count < 3)
				return points.ToList();

			int firstPoint = 0;
			int lastPoint = points.Count - 1;
			while (points[firstPoint].Equals(points[lastPoint]))
			{
				lastPoint--;
				if (lastPoint == -1)
				{
					return new Point3D[] { points[0], points[1] }.ToList();
				}
			}



			List<int> pointIndexsToKeep = new List<int>();

			//Add the first and last index to the keepers
			pointIndexsToKeep.Add(firstPoint);
			pointIndexsToKeep.Add(lastPoint);

			int depth = 0;
			//Now start the Douglas Peucker algorithm
			douglasPeuckerReduction3D(points, firstPoint, lastPoint, tolerance * tolerance, ref pointIndexsToKeep, depth);

			List<Point3D> returnPoints = new List<Point3D>();
			pointIndexsToKeep.Sort();
			foreach (int index in pointIndexsToKeep)
				returnPoints.Add(points[index]);

			return returnPoints;
		}

		public static List<XYZPoint> DouglasPeuckerReduction3D(IList<XYZPoint> points, double tolerance)
		{
			if (points == null || points.Count < 3)
				return points.ToList();

			int firstPoint = 0;
			int lastPoint = points.Count - 1;
			while (points[firstPoint].Equals(points[lastPoint]))
			{
				lastPoint--;
				if (lastPoint == -1)
				{
					return new XYZPoint[] { points[0], points[1] }.ToList();
				}
			}



			List<int> pointIndexsToKeep = new List<int>();

			//Add the first and last index to the keepers
			pointIndexsToKeep.Add(firstPoint);
			pointIndexsToKeep.Add(lastPoint);

			int depth = 0;
			//Now start the Douglas Peucker algorithm
			douglasPeuckerReduction3D(points, firstPoint, lastPoint, tolerance * tolerance, ref pointIndexsToKeep, depth);

			List<XYZPoint> returnPoints = new List<XYZPoint>();
			pointIndexsToKeep.Sort();
			foreach (int index in pointIndexsToKeep)
				returnPoints.Add(points[index]);

			return returnPoints;
		}


		/// <summary>
		/// Recursive step over the span firstPoint..lastPoint. It scans indices firstPoint to
		/// lastPoint-1 for the largest perpendicular distance to the chord between the span's ends.
		/// If that distance exceeds the tolerance, the index is kept and both sub-spans, which
		/// share it as an endpoint, are processed the same way. Otherwise every interior point of
		/// the span is dropped.
		/// </summary>
		private static void douglasPeuckerReduction(IList<Point> points, int firstPoint, int lastPoint,
			double tolerance, ref List<int> pointIndexsToKeep, int depth)
		{

			depth++;

			double dist, maxDist = 0;
			int pointLoc = 0;
			for (int i = firstPoint; i < lastPoint; i++)
			{
				dist = PolyLineUtils.PerpendicularDistance(points[firstPoint], points[lastPoint], points[i]);

				if (dist > maxDist)
				{
					maxDist = dist;
					pointLoc = i;
				}
			}

			// A pointLoc still at 0 means no scanned point raised maxDist above zero, so it is
			// treated as no split found.
			if (maxDist > tolerance && pointLoc != 0) // keep this point
			{
				//Add the larger distance to the list
				pointIndexsToKeep.Add(pointLoc);

				//Use recursion to process the first half again
				douglasPeuckerReduction(points, firstPoint, pointLoc, tolerance, ref pointIndexsToKeep, depth);

				//Use recursion to process the second half again
				douglasPeuckerReduction(points, pointLoc, lastPoint, tolerance, ref pointIndexsToKeep, depth);
			}
		}

		/// <summary>
		/// Same recursion as douglasPeuckerReduction on XYZPoint. Comparing squared distances
		/// against toleranceSquared gives the same keep decisions without a square root per point.
		/// </summary>
		private static void douglasPeuckerReduction2D(IList<XYZPoint> points, int firstPoint, int lastPoint,
			double toleranceSquared, ref List<int> pointIndexsToKeep, int depth)
		{

			depth++;

			double maxDist = 0;
			int pointLoc = 0;
			for (int i = firstPoint; i < lastPoint; i++)
			{
				XYZPoint firstP = points[firstPoint];
				XYZPoint lastP = points[lastPoint];
				XYZPoint P = points[i];
				// Perpendicular distance, squared
				double dist = PolyLineUtils.PerpendicularDistance2DSquared(firstP, lastP, P);

				if (dist > maxDist)
				{
					maxDist = dist;
					pointLoc = i;
				}
			}

			if (maxDist > toleranceSquared && pointLoc != 0) // keep this point
			{
				//Add the larger distance to the list
				pointIndexsToKeep.Add(pointLoc);

				//Use recursion to process the first half again
				douglasPeuckerReduction2D(points, firstPoint, pointLoc, toleranceSquared, ref pointIndexsToKeep, depth);

				//Use recursion to process the second half again
				douglasPeuckerReduction2D(points, pointLoc, lastPoint, toleranceSquared, ref pointIndexsToKeep, depth);
			}
		}

		/// <summary>
		/// Point3D version of the recursion, with squared 3D distances.
		/// </summary>
		private static void douglasPeuckerReduction3D(IList<Point3D> points, int firstPoint, int lastPoint,
			double toleranceSquared, ref List<int> pointIndexsToKeep, int depth)
		{

			depth++;

			double maxDist = 0;
			int pointLoc = 0;
			for (int i = firstPoint; i < lastPoint; i++)
			{
				double d = PolyLineUtils.PerpendicularDistance3DSquared(points[firstPoint], points[lastPoint], points[i]);
				if (d > maxDist)
				{
					maxDist = d;
					pointLoc = i;
				}
			}

			if (maxDist > toleranceSquared && pointLoc != 0) // keep this point
			{
				//Add the larger distance to the list
				pointIndexsToKeep.Add(pointLoc);

				//Use recursion to process the first half again
				douglasPeuckerReduction3D(points, firstPoint, pointLoc, toleranceSquared, ref pointIndexsToKeep, depth);

				//Use recursion to process the second half again
				douglasPeuckerReduction3D(points, pointLoc, lastPoint, toleranceSquared, ref pointIndexsToKeep, depth);
			}
		}

		/// <summary>
		/// XYZPoint version of the 3D recursion; it is otherwise identical to the Point3D one
		/// above.
		/// </summary>
		private static void douglasPeuckerReduction3D(IList<XYZPoint> points, int firstPoint, int lastPoint,
			double toleranceSquared, ref List<int> pointIndexsToKeep, int depth)
		{

			depth++;

			double maxDist = 0;
			int pointLoc = 0;
			for (int i = firstPoint; i < lastPoint; i++)
			{
				var firstP = points[firstPoint];
				var lastP = points[lastPoint];
				var P = points[i];
				double d = PolyLineUtils.PerpendicularDistance3DSquared(firstP, lastP, P);
				if (d > maxDist)
				{
					maxDist = d;
					pointLoc = i;
				}
			}

			if (maxDist > toleranceSquared && pointLoc != 0) // keep this point
			{
				//Add the larger distance to the list
				pointIndexsToKeep.Add(pointLoc);

				//Use recursion to process the first half again
				douglasPeuckerReduction3D(points, firstPoint, pointLoc, toleranceSquared, ref pointIndexsToKeep, depth);

				//Use recursion to process the second half again
				douglasPeuckerReduction3D(points, pointLoc, lastPoint, toleranceSquared, ref pointIndexsToKeep, depth);
			}
		}



		/// <summary>
		/// Removes every point equal to one that FindXYColinearPointsInLine reports, wherever it
		/// occurs in the list. The input list itself is modified and returned.
		/// </summary>
		public static List<Point> RemoveColinearPointsFromLine(List<Point> points)
		{
			List<Point> colinearPoints = FindXYColinearPointsInLine(points);

			if (colinearPoints.Count > 0)
			{
				points.RemoveAll(elem => colinearPoints.Contains(elem));
			}

			return points;
		}

		/// <summary>
		/// Works on the ring in open form. isClosed holds what UnclosePolygon returns, and when it
		/// is true the first point is appended again on both return paths. The removal path builds
		/// a new list with LINQ Except, which also collapses repeated points to one, while the
		/// no-change path returns the input list itself. Lists of zero or one point are returned
		/// untouched.
		/// </summary>
		public static List<Point> RemoveColinearPointsFromRing(List<Point> points)
		{
			bool isClosed = false;

			if (points.Count > 1)
			{
				isClosed = points.UnclosePolygon();
				List<Point> colinearPoints = FindXYColinearPointsInRing(points);

				if (colinearPoints.Count > 0)
				{
					// This path re-adds the closing point, as the no-change path below does.
					List<Point> reduced = points.Except(colinearPoints).ToList();
					if (isClosed && reduced.Count > 0)
					{
						reduced.Add(reduced[0]);
					}
					return reduced;
				}

				if (isClosed)
				{
					points.Add(points[0]);
				}
				return points;

			}
			else
				return points;
		}


		/// <summary>
		/// Collinear here only means the three points share X or share Y after rounding to two
		/// decimals. p1 stays on the last kept point while middle points are collected, so a whole
		/// run collapses to its ends. The final trio wraps p3 to index 0 to test the last point
		/// against the start, and index 0 is never tested as a middle point. Example:
		/// (0,0),(1,0),(2,0),(2,1) collects only (1,0).
		/// </summary>
		public static List<Point> FindXYColinearPointsInRing(List<Point> points)
		{
			List<Point> colinearPoints = new List<Point>();

			if (points.Count < 3)
				return colinearPoints;

			//Try to find a trio of points which are co-linear, then collect the middle one
			int p1 = 0;
			int p2 = 0;
			int p3 = 0;
			bool searching = true;
			while (searching)
			{
				p2++;
				p3 = p2 + 1;
				if (p3 > points.Count - 1)
				{
					p3 = 0;
					searching = false;
				}

				Point p1p = points[p1];
				Point p2p = points[p2];
				Point p3p = points[p3];
				// && binds before ||, so this reads as all three sharing X, or all three sharing
				// Y.
				if (Math.Round(p1p.X, 2) == Math.Round(p2p.X, 2) && Math.Round(p2p.X, 2) == Math.Round(p3p.X, 2) ||
					Math.Round(p1p.Y, 2) == Math.Round(p2p.Y, 2) && Math.Round(p2p.Y, 2) == Math.Round(p3p.Y, 2))
				{
					colinearPoints.Add(p2p);
				}
				else
				{
					p1 = p2;
				}
			}

			return colinearPoints;
		}

		/// <summary>
		/// Open-line version of the same scan. It stops when the trio would run past the end, so
		/// the first and last points are never collected.
		/// </summary>
		public static List<Point> FindXYColinearPointsInLine(List<Point> points)
		{
			List<Point> colinearPoints = new List<Point>();

			if (points.Count < 3)
				return colinearPoints;

			//Try to find a trio of points which are co-linear, then collect the middle one
			int p1 = 0;
			int p2 = 0;
			int p3 = 0;
			while (true)
			{
				p2++;
				p3 = p2 + 1;
				if (p3 > points.Count - 1)
				{
					break;
				}

				Point p1p = points[p1];
				Point p2p = points[p2];
				Point p3p = points[p3];
				if (Math.Round(p1p.X, 2) == Math.Round(p2p.X, 2) && Math.Round(p2p.X, 2) == Math.Round(p3p.X, 2) ||
					Math.Round(p1p.Y, 2) == Math.Round(p2p.Y, 2) && Math.Round(p2p.Y, 2) == Math.Round(p3p.Y, 2))
				{
					colinearPoints.Add(p2p);
				}
				else
				{
					p1 = p2;
				}
			}

			return colinearPoints;
		}

	}
}
