using MapLib;
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;

namespace SurfaceLib {
	/// <summary>Functions to change the size of an elevation grid</summary>
	public static class ExpandContract {

		/// <summary>The approach to use when expanding the surface surface</summary>
		public enum ExpandMethod {

			/// <summary>The edges of the surface will be expanded using values that use some trends in the existing data (see docs for more details).</summary>
			Natural = 1,

			/// <summary>The edges of the surface will be expanded using values that use a trend in the existing data.</summary>
			Trend = 2,

			/// <summary>The edges of the surface will be expanded by using the values on the existing boundary repeated outwards.</summary>
			Flat = 3
		}

		/// <summary>Expands or contracts a raster surface by the amount provided</summary>
		/// <param name="raster">The raster to change</param>
		/// <param name="changeAmount">The amount to expand the surface by. Positive numbers expand the surface into a Null region and negative numbers shrink the boundary of the surface using Null values</param>
		/// <param name="expandMethod">What method to use if we need to generate surface values that don't exist. Natural uses trends to determine the most likely surface, Flat just carries forward what the value was just inside the boundary.</param>
		/// <param name="trendKernal">This is the distance in meters that we will consider existing data when creating new values outside.</param>
		/// <param name="progressChanged">A callback that can be informed of progress through this operation (0..100%)</param>
		/// <param name="cancelToken">A cancellation token to indicate the user is no longer interested in any results from this operation</param>
		public static void ExpandOrContractRaster(RasterStoreFast raster, double changeAmount, ExpandMethod expandMethod, double trendKernal, ProgressChangedEventHandler progressChanged = null, CancellationToken cancelToken = default(CancellationToken)) {
			// A change of exactly zero goes to Contract, which clears nothing near the edge for a
			// zero distance instead of Expand throwing on it.
			if (changeAmount > 0) {
				raster.Expand(expandMethod, changeAmount, trendKernal, progressChanged, cancelToken);
			}
			else {
				raster.Contract(changeAmount, progressChanged, cancelToken);
			}
		}

		/// <summary>Shrinks a surface by clearing values around every edge</summary>
		/// <param name="raster">A raster surface to change</param>
		/// <param name="contractBy">The amount to pull back the edge of the surface by. This should be a negative value.</param>
		/// <param name="progressChanged">A callback that can be informed of progress through this operation (0..100%)</param>
		/// <param name="cancelToken">A cancellation token to indicate the user is no longer interested in any results from this operation</param>
		public static void Contract(this RasterStoreFast raster, double contractBy, ProgressChangedEventHandler progressChanged = null, CancellationToken cancelToken = default(CancellationToken)) {
			// Only zero or negative amounts are accepted here; a positive amount throws.
			if (contractBy > 0)
				throw new InvalidOperationException("Expand must be positive");

			// The contraction is given in map units and converted to cells, e.g. contractBy -30
			// with 10 m cells clears 3 cells in from each edge.
			var newSurface = GridHelpers.SetValuesToNullNearEdge(raster.Grid, raster.NullValue, (-1d * contractBy) / raster.CellWidth, progressChanged, cancelToken);
			raster.Grid = newSurface;
			// The grid is already replaced by this point, so a cancellation still leaves the
			// raster contracted.
			cancelToken.ThrowIfCancellationRequested();
		}

		/// <summary>This expands a raster surface outward by the amount provided.</summary>
		/// <param name="raster">The raster to change.</param>
		/// <param name="expandMethod">What method to use if we need to generate surface values that don't exist. Natural uses trends to determine the most likely surface, Flat just carries forward what the value was just inside the boundary.</param>
		/// <param name="expandBy">The amount to expand the surface by. This parameter must be positive.</param>
		/// <param name="trendKernal">This is the distance in meters that we will consider existing data when creating new values outside.</param>
		/// <param name="progressChanged">A callback that can be informed of progress through this operation (0..100%)</param>
		/// <param name="cancelToken">A cancellation token to indicate the user is no longer interested in any results from this operation</param>
		public static void Expand(this RasterStoreFast raster, ExpandMethod expandMethod, double expandBy, double trendKernal, ProgressChangedEventHandler progressChanged = null,
		CancellationToken cancelToken = default(CancellationToken)) {
			if (expandBy <= 0)
				throw new InvalidOperationException("Expand must be positive");
			// The envelope grows by expandBy on every side, so width and height each gain twice
			// expandBy.
			var bigRect = raster.Envelope;
			bigRect.X -= expandBy;
			bigRect.Width += 2 * expandBy;
			bigRect.Y -= expandBy;
			bigRect.Height += 2 * expandBy;

			// The padded surface has null cells in the new border, which the chosen method then
			// fills in.
			var bigSurface = RasterMorphs.GetPaddedSurface<RasterStoreFast>(raster, bigRect);
			cancelToken.ThrowIfCancellationRequested();
			switch (expandMethod) {
				case ExpandMethod.Natural:
					raster.Grid = GridHelpers.SetNullValuesToTrendValue(bigSurface.Grid, bigSurface.NullValue, expandBy / bigSurface.CellWidth, true, 0, progressChanged, cancelToken);
					break;
				case ExpandMethod.Trend:
					// The trend kernel is converted from meters to cells and kept at no less than
					// one cell.
					var avgKernel = Math.Max(1, trendKernal / bigSurface.CellWidth);
					raster.Grid = GridHelpers.SetNullValuesToTrendValue(bigSurface.Grid, bigSurface.NullValue, expandBy / bigSurface.CellWidth, false, avgKernel, progressChanged, cancelToken);
					break;
				case ExpandMethod.Flat:
					// An expand method outside these three cases leaves the grid unchanged but
					// still enlarges the envelope below.
					raster.Grid = GridHelpers.SetNullValuesToNearestEdgeValue(bigSurface.Grid, bigSurface.NullValue, expandBy / bigSurface.CellWidth, progressChanged, cancelToken);
					break;
			}
			// The envelope follows the replaced grid before the cancellation check, so a
			// cancellation still leaves grid and envelope matching.
			raster.Envelope = bigRect;
			cancelToken.ThrowIfCancellationRequested();
		}
	}
}
