using CommonLib.HelperCode;
using MapLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TwoDTree.Double;
using System.Windows;

namespace SurfaceLib {
	/// <summary>
	/// Calculations on how much dirt is moved and where from et cut to fill
	/// </summary>
	public static class Haul {
		/// <summary>Calculates where the cut/fill volume is assuming there is no compaction and no excess.</summary>
		/// <param name="differences">The grid where where all the cut and fill volumes are</param>
		/// <param name="compactionRatio">Placement default swell/compaction ratio</param>
		/// <param name="utmExcessLocation">An optional UTM location where the excess dirt will go. By default this is assumed to be the center of the fill mass but this allows an object supported by fill to be filled.</param>
		/// <returns>A list of volumes and start and end points</returns>
		public static List<HaulTrip> EstimateSPHauls(RasterStoreFast differences, Point? utmExcessLocation, double compactionRatio) {
			var results = new List<HaulTrip>();
			if (differences != null && differences.Grid != null) {
				var xGrid = differences.Grid;
				var pixArea = differences.CellArea;
				var pixSize = differences.CellWidth;
				// The search starts at one cell diagonal, so the first pass reaches the eight
				// neighbours of a fill cell.
				var stepSize = Math.Sqrt(2);
				// The envelope includes the excess location so the search radius can grow far
				// enough to reach it.
				var envelope = differences.Envelope.Union(utmExcessLocation);
				var diagonalDistance = Math.Sqrt(envelope.Height * envelope.Height + envelope.Width * envelope.Width) / pixSize;
				var totalFillVol = 0d;
				var totalCutVol = 0d;

				var CutFillLocations = Haul.GetListOfFillPixels(xGrid, differences.NullValue);
				var CutLocations = new HashSet<XYZPoint>(Haul.GetListOfCutPixels(xGrid, differences.NullValue));

				foreach (var fv in CutFillLocations) {
					totalFillVol += fv.Z * pixArea;
				}

				foreach (var cv in CutLocations) {
					totalCutVol += cv.Z * pixArea;
				}

				// Cut values are negative, so the ratio is taken as an absolute value; with no
				// fill cells this divides by zero.
				var currSwell = Math.Abs(totalCutVol / totalFillVol);
				if (!utmExcessLocation.HasValue) {
					// Without an excess location the ratio is forced to the current swell so no
					// surplus or shortfall is created.
					compactionRatio = currSwell;
				}

				// extraVolume is zero when the ratios match; the sign picks whether the excess
				// point acts as a cut source or a fill target.
				var extraVolume = currSwell == compactionRatio ? 0 : (currSwell < compactionRatio ? ((-1 * compactionRatio) * totalFillVol) - totalCutVol : ((-1 * totalCutVol) - (compactionRatio * totalFillVol)) / compactionRatio);
				if (extraVolume < 0) {
					var gridExcessLocationPixel = RasterMorphs.UTM2GridPoint_Obsolete(differences, utmExcessLocation.Value);
					CutLocations.Add(new XYZPoint(gridExcessLocationPixel.X, gridExcessLocationPixel.Y, extraVolume / pixArea));
				}
				else if (extraVolume > 0) {
					var gridExcessLocationPixel = RasterMorphs.UTM2GridPoint_Obsolete(differences, utmExcessLocation.Value);
					CutFillLocations.Add(new XYZPoint(gridExcessLocationPixel.X, gridExcessLocationPixel.Y, extraVolume / pixArea));
				}

				foreach (var fv in CutFillLocations) {
					// Fill needs are scaled by the compaction ratio after the excess point is
					// added, so that point is scaled as well.
					fv.Z = fv.Z * compactionRatio;
				}

				var CutCurveTree = new TwoDTree<XYZPoint>();
				foreach (var cutLocation in CutLocations) {
					CutCurveTree.Insert(cutLocation.X, cutLocation.Y, cutLocation);
				}
				// Shuffling keeps early fill cells in the list order from taking all of the nearby
				// cut first.
				CutFillLocations.Shuffle();
				while (CutFillLocations.Count > 0 && CutLocations.Count > 0) {
					int CurveCount = 0;
					int fillListCount = CutFillLocations.Count;
					var needMoreRows = true;
					for (int i = 0; i < fillListCount; i++) {
						var searchResults = CutCurveTree.RadialSearchSortedNodes(CutFillLocations[i].X, CutFillLocations[i].Y, stepSize);

						if (searchResults.Count > 0) {
							for (int j = 0; j < searchResults.Count; j++) {
								var temp = searchResults[j].Value.Value.Z;
								if (temp < 0) {
									// The fill still needs more than this cut provides, so the cut
									// cell is fully used and the search moves on to the next cut
									// cell.
									if (CutFillLocations[i].Z + temp > 0) {
										CutFillLocations[i].Z += temp;
										results.Add(new HaulTrip(RasterMorphs.GridPoint2UTM(differences, (int)CutFillLocations[i].X, (int)CutFillLocations[i].Y), RasterMorphs.GridPoint2UTM(differences, (int)searchResults[j].Value.Value.X, (int)searchResults[j].Value.Value.Y), -1 * temp * pixArea));
										searchResults[j].Value.Value.Z = 0;
										CurveCount++;
									}
									else if (CutFillLocations[i].Z + temp == 0) {
										results.Add(new HaulTrip(RasterMorphs.GridPoint2UTM(differences, (int)CutFillLocations[i].X, (int)CutFillLocations[i].Y), RasterMorphs.GridPoint2UTM(differences, (int)searchResults[j].Value.Value.X, (int)searchResults[j].Value.Value.Y), -1 * temp * pixArea));
										CutFillLocations[i].Z = 0;
										searchResults[j].Value.Value.Z = 0;
										CurveCount++;
										break;
									}
									else {
										// The cut is larger than the fill need, so it is only
										// reduced and stays in the tree for later fill cells.
										results.Add(new HaulTrip(RasterMorphs.GridPoint2UTM(differences, (int)CutFillLocations[i].X, (int)CutFillLocations[i].Y), RasterMorphs.GridPoint2UTM(differences, (int)searchResults[j].Value.Value.X, (int)searchResults[j].Value.Value.Y), CutFillLocations[i].Z * pixArea));
										searchResults[j].Value.Value.Z += CutFillLocations[i].Z;
										CutFillLocations[i].Z = 0;
										break;
									}
								}
							}
						}
						// Once more than 20% of the cut cells have been used in this pass, the
						// pass stops early and the radius is not grown.
						if (CurveCount > 5000) {
							if ((double)CurveCount / CutLocations.Count > 0.2) {
								needMoreRows = false;
								break;
							}
						}
					}
					CutFillLocations = new List<XYZPoint>(CutFillLocations.Where(p => p.Z != 0));
					// The tree is rebuilt only after enough cut cells are used up, or once the
					// radius spans the grid, because rebuilding it costs more than skipping zeroed cells.
					if (CurveCount > 250 || CurveCount > CutLocations.Count / (double)100 || stepSize >= diagonalDistance) {
						var newCutLocations = new HashSet<XYZPoint>();
						foreach (var cutLocation in CutLocations) {
							if (cutLocation.Z != 0) {
								newCutLocations.Add(cutLocation);
							}
						}
						CutLocations = newCutLocations;
						CutCurveTree = new TwoDTree<XYZPoint>();
						foreach (var cutLocation in newCutLocations) {
							CutCurveTree.Insert(cutLocation.X, cutLocation.Y, cutLocation);
						}
					}
					if (stepSize < diagonalDistance) {
						if (needMoreRows) {
							// Multiplying by about the square root of 2 doubles the searched area
							// on each pass until it covers the envelope diagonal.
							stepSize *= 1.414; //2 == 1.414*1.414;
						}
					}
				}
			}
			return results;
		}

		/// <summary>Given a raster where the pixels represent volume, this produces lists of hauler trips that would move dirt from cut to fill without producing excess material.</summary>
		/// <param name="differences">The raster of volume where all positive values are spots that need dirt and negative values are sources of dirt, <b>or</b> the volumes have already been multiplied by the compaction ratio (use a null value for the utmExcessLocation param in that case)</param>
		/// <param name="utmExcessLocation">The location where excess material should go or go to, null to not produce any material (this is usually already taken into account in the differences param)</param>
		/// <param name="compactionRatio">How much the volume of material increases (or decreases) when it is applied to where its needed. Use a negative number to increase the volume of material produced by the differences raster (swell)</param>
		/// <param name="totalCutCubicMeters">The amount of dirt to be cut out. Useful for calculating the work of a swell ratio not equal to 1.</param>
		/// <param name="extendedNeighbors">If true then also include diagonal neighbors of a pixel when searching for matches. Helps with very spotty fill locations.</param>
		/// <returns>A list of UTM values and the volume to move between them. The UTM values are the centers of the pixels in the original grid.</returns>
		public static List<HaulTrip> EstimateJJHauls(RasterStoreFast differences, Point? utmExcessLocation, double compactionRatio, out double totalCutCubicMeters, bool extendedNeighbors = false) {
			var results = new List<HaulTrip>();
			totalCutCubicMeters = 0;
			if (differences == null) {
				return results;
			}
			var hasCut = false;
			var hasFill = false;
			var nx = differences.ColumnCount;
			var ny = differences.RowCount;
			var nullValue = differences.NullValue;
			var grid = differences.Grid;
			var px = differences.CellWidth;
			var py = differences.CellHeight;
			var pixArea = px * py;
			var totalCutVol = 0.0; // cubic 'cut' meters
			var totalFillVol = 0.0; // cubic 'fill' meters
			// Locations are cell centres, with row 0 at the top of the envelope, so Y decreases as
			// the row index grows.
			var x0 = differences.Envelope.X + 0.5 * px;
			var y0 = differences.Envelope.Y + differences.Envelope.Height - 0.5 * py;
			var working = new (Point location, double vol)[nx, ny];
			// loop over all the cells copying the volumes and converting to units of area
			void copyCell(int x, int y) {
				var val = grid[x, y];
				if (val == nullValue) {
					val = 0.0;
				}
				else if (val > 0) {
					totalFillVol += val * pixArea;
				}
				else if (val < 0) {
					totalCutVol += -val * pixArea; // make the cut volume positive
				}
				// The sums above and the working volumes are both multiplied by the cell area.
				working[x, y] = (new Point(x0 + px * x, y0 - py * y), val * pixArea);
			}
			forCells(nx, ny, copyCell);
			// A positive excess is cut left over after all fill is met; a negative value is fill
			// that the cut cannot supply.
			var excessVol = totalCutVol - totalFillVol * compactionRatio;
			if (excessVol > 0) { // this was cut that exceeds the number of cut cubic meters that were actually used
				excessVol /= compactionRatio; // change the excess to represent a volume that was cut out but not used to fill
			}
			totalCutCubicMeters = totalCutVol;
			hasCut = totalCutVol > 0;
			hasFill = totalFillVol > 0;
			// Each pass matches neighbours and then halves the resolution, and stops once a level
			// has no cut or no fill left.
			while (hasCut & hasFill) {
				hasCut = false;
				hasFill = false;
				// loop over all the cells assigning matches and updating any remaining values in the working grid
				forCells(nx, ny, matchCell);

				// Rounding up keeps an odd last row or column, e.g. 5 cells become 3.
				var newNx = (nx + 1) / 2;
				var newNy = (ny + 1) / 2;
				px = px * 2;
				py = py * 2;

				// For each already generated quad we'll combine them to produce a lower res working grid
				forCells(newNx, newNy, combineQuad);
				nx = newNx;
				ny = newNy;
			}

			// Handle remainder
			if (utmExcessLocation.HasValue) {
				var excessLocation = utmExcessLocation.Value;
				// Whatever is still unmatched at the coarsest level is sent to or taken from the
				// excess location.
				forCells(nx, ny, dumpToExcess);

				void dumpToExcess(int x, int y) {
					var vol = working[x, y].vol;
					if (vol > 0) {
						results.Add(new HaulTrip(excessLocation, working[x, y].location, vol * compactionRatio));
					}
					else if (vol < 0) {
						results.Add(new HaulTrip(working[x, y].location, excessLocation, -vol));
					}
				}
			}
			return results;

			// match a cell with the excess location and its neighbors of the opposite sign
			void matchCell(int x, int y) {
				var vol = working[x, y].vol;
				var position = working[x, y].location;
				if (vol > 0) {
					if (utmExcessLocation.HasValue) {
						var excessPoint = utmExcessLocation.Value;
						if (excessVol < 0) {
							// The excess point is only used when it lies within about one cell
							// diagonal of this cell at the current resolution.
							if ((position - excessPoint).LengthSquared < 2 * px * py) {
								if (vol * compactionRatio >= -excessVol) {
									var moved = -excessVol;
									results.Add(new HaulTrip(excessPoint, position, moved));
									excessVol = 0;
									// The fill is stored before compaction, so moved volume is
									// divided by the ratio to take it off the fill.
									working[x, y].vol -= moved / compactionRatio;
									vol -= moved / compactionRatio;
								}
								else {
									var moved = vol * compactionRatio;
									results.Add(new HaulTrip(excessPoint, position, moved));
									excessVol += moved;
									working[x, y].vol = 0;
									vol = 0;
								}
							}
						}
					}
					forNeighbors(x, y, (ax, ay) => {
						if (vol > 0) {
							var otherVol = working[ax, ay].vol;
							var otherPosition = working[ax, ay].location;
							if (otherVol < 0) {
								if (vol * compactionRatio >= -otherVol) {
									var moved = -otherVol;
									results.Add(new HaulTrip(otherPosition, position, moved));
									working[ax, ay].vol = 0;
									working[x, y].vol -= moved / compactionRatio;
									vol -= moved / compactionRatio;
								}
								else {
									var moved = vol * compactionRatio;
									results.Add(new HaulTrip(otherPosition, position, moved));
									working[ax, ay].vol += moved;
									working[x, y].vol = 0;
									vol = 0;
								}
							}
						}
					});
				}
				else if (vol < 0) {
					if (utmExcessLocation.HasValue) {
						var excessPoint = utmExcessLocation.Value;
						if (excessVol > 0) {
							if ((position - excessPoint).LengthSquared < 2 * px * py) {
								if (-vol > excessVol * compactionRatio) {
									var moved = excessVol * compactionRatio;
									results.Add(new HaulTrip(position, excessPoint, moved));
									excessVol = 0;
									working[x, y].vol += moved;
									vol += moved;
								}
								else {
									var moved = -vol;
									results.Add(new HaulTrip(position, excessPoint, moved));
									excessVol -= moved / compactionRatio;
									working[x, y].vol = 0;
									vol = 0;
								}
							}
						}
					}
					forNeighbors(x, y, (ax, ay) => {
						if (vol < 0) {
							var otherVol = working[ax, ay].vol;
							var otherPosition = working[ax, ay].location;
							if (otherVol > 0) {
								if (-vol > otherVol * compactionRatio) {
									var moved = otherVol * compactionRatio;
									results.Add(new HaulTrip(position, otherPosition, moved));
									working[ax, ay].vol = 0;
									working[x, y].vol += moved;
									vol += moved;
								}
								else {
									var moved = -vol;
									results.Add(new HaulTrip(position, otherPosition, moved));
									working[ax, ay].vol -= moved / compactionRatio;
									working[x, y].vol = 0;
									vol = 0;
								}
							}
						}
					});
				}
			}

			// combine a quad of cells into one cell at half the resolution, placed at the volume weighted center
			void combineQuad(int x, int y) {
				var vol = 0.0;
				var xUtm = 0.0;
				var yUtm = 0.0;
				void addCell(int xx, int yy) {
					// Cells past an odd edge are skipped, so edge quads may combine fewer than
					// four cells.
					if (xx < nx && yy < ny) {
						var cellVol = working[xx, yy].vol;
						xUtm += working[xx, yy].location.X * cellVol;
						yUtm += working[xx, yy].location.Y * cellVol;
						if (cellVol > 0) {
							hasFill = true;
						}
						if (cellVol < 0) {
							hasCut = true;
						}
						vol += cellVol;
					}
				}
				addCell(2 * x, 2 * y);
				addCell(2 * x + 1, 2 * y);
				addCell(2 * x, 2 * y + 1);
				addCell(2 * x + 1, 2 * y + 1);
				// Cut and fill that cancel to zero keep the old location, because the weighted
				// centre cannot be divided out.
				if (vol != 0) {
					working[x, y].location.X = xUtm / vol;
					working[x, y].location.Y = yUtm / vol;
				}
				working[x, y].vol = vol;
			}

			// Given an x,y index in the current grid, calls an action on the indexes that we should look
			// at for possible matches of the opposite sign.
			void forNeighbors(int x, int y, Action<int, int> action) {
				void tryNeighbor(int xx, int yy) {
					if (xx >= 0 && xx < nx && yy >= 0 && yy < ny) {
						action(xx, yy);
					}
				}
				// The default set is the eight adjacent cells; the extended set adds cells two
				// steps away along each axis.
				if (!extendedNeighbors) {
					if (x > 0) {
						action(x - 1, y);
					}
					if (y < ny - 1) {
						action(x, y + 1);
					}
					if (x < nx - 1) {
						action(x + 1, y);
					}
					if (y > 0) {
						action(x, y - 1);
					}
					if (x > 0) {
						if (y > 0) {
							action(x - 1, y - 1);
						}
						if (y < ny - 1) {
							action(x - 1, y + 1);
						}
					}
					if (x < nx - 1) {
						if (y < ny - 1) {
							action(x + 1, y + 1);
						}
						if (y > 0) {
							action(x + 1, y - 1);
						}
					}
				}
				else {
					tryNeighbor(x - 1, y);
					tryNeighbor(x + 1, y);
					tryNeighbor(x, y - 1);
					tryNeighbor(x, y + 1);
					tryNeighbor(x + 1, y + 1);
					tryNeighbor(x + 1, y - 1);
					tryNeighbor(x - 1, y + 1);
					tryNeighbor(x - 1, y - 1);
					tryNeighbor(x + 2, y);
					tryNeighbor(x + 2, y - 1);
					tryNeighbor(x + 2, y + 1);
					tryNeighbor(x, y - 2);
					tryNeighbor(x - 1, y - 2);
					tryNeighbor(x + 1, y - 2);
					tryNeighbor(x - 2, y);
					tryNeighbor(x - 2, y - 1);
					tryNeighbor(x - 2, y + 1);
					tryNeighbor(x, y + 2);
					tryNeighbor(x - 1, y + 2);
					tryNeighbor(x + 1, y + 2);
				}
			}
		}

		/// <summary>
		/// Calls an action on every x & y from 0 to nx-1 and 0 to ny-1.
		/// </summary>
		/// <param name="nx"></param>
		/// <param name="ny"></param>
		/// <param name="action"></param>
		private static void forCells(int nx, int ny, Action<int, int> action) {
			for (int x = 0; x < nx; x++) {
				for (int y = 0; y < ny; y++) {
					action(x, y);
				}
			}
		}

		/// <summary>Computes the volume weighted average of the distance the dirt is moved</summary>
		/// <param name="hauls">The trips that produce the haul</param>
		/// <returns>how many cubic meters of work it takes to move a meter of dirt, usually units of cubic meters</returns>
		public static double AverageDistancePerCubicMeter(IEnumerable<HaulTrip> hauls) {
			var distPerCubicMeterDivider = 0d;
			var tripDistance = 0d;
			var tripVolume = 0d;
			if (hauls != null) {
				foreach (var haul in hauls) {
					var distance = (haul.UtmTo - haul.UtmFrom).Length;
					tripVolume += haul.Volume;
					tripDistance += distance * haul.Volume;
				}
			}
			// The small threshold returns 0 instead of dividing by an empty or near-zero total
			// volume.
			if (tripVolume > 1e-14) {
				distPerCubicMeterDivider = tripDistance / tripVolume;
			}
			return distPerCubicMeterDivider;
		}

		/// <summary>Takes hauler trip results and aggregates them into distance bins</summary>
		/// <param name="trips">The list of trips from the Estimate Haul functions</param>
		/// <param name="binSizeMeters">Each bucket of dirt moved is aggregated into a bin this many meters wide based on the length of the trip, set to NaN to guess</param>
		/// <param name="maxBinCount">The maximum number of bins, only used if the <paramref name="binSizeMeters"/> parameter is NaN</param>
		/// <param name="maxDistance">Set a maximum distance to aggregate into bins, set to NaN to automatically use the longest trip</param>
		/// <returns>A list of distance bins in the order of the trip lengths</returns>
		public static List<DistanceBin> AggregateTrips(IEnumerable<HaulTrip> trips, double binSizeMeters = double.NaN, int maxBinCount = 100, double maxDistance = double.NaN) {
			var results = new List<DistanceBin>();
			if (trips == null)
				return results;

			var maxTripDistance = 0d;
			var tripCount = 0;
			foreach (var t in trips) {
				tripCount++;
				var tripDist = t.Length;
				if (tripDist > maxTripDistance)
					maxTripDistance = tripDist;
			}
			if (double.IsNaN(maxDistance))
				maxDistance = maxTripDistance;

			if (maxBinCount <= 1) { maxBinCount = 20; }
			maxBinCount = Math.Min(maxBinCount, 1000);
			// With a NaN or tiny bin size this count is recalculated below from the cube root of
			// the trip count.
			var binCount = (int)Math.Ceiling(maxDistance / binSizeMeters);
			if (double.IsNaN(binSizeMeters) || binSizeMeters <= 0.1) {
				binCount = (int)Math.Ceiling(2.0 * Math.Pow(tripCount, 0.33333333));
				// Bin widths are rounded up to whole tens of meters, e.g. 95 m over 4 bins gives
				// 30 m.
				binSizeMeters = Math.Ceiling(maxDistance / binCount / 10) * 10;
			}
			if (binCount > maxBinCount) {
				binCount = maxBinCount;
				binSizeMeters = Math.Ceiling(maxDistance / binCount / 10) * 10;
			}
			var binLowEdges = new List<double>(); // the low edge of the bin (defines the bin)
			var totalVols = new List<double>();  // the total volume within the bin
			var totalVolumeDistance = new List<double>(); // the sum of all volumes times distances within bin, which needs to be divided by the volume to get an average

			for (int i = 0; i < binCount; i++) {// initialize the lists
				binLowEdges.Add(i * binSizeMeters);
				totalVols.Add(0);
				totalVolumeDistance.Add(0);
			}

			// The last edge reaches at least maxDistance, so the final bin covers any trips beyond
			// the rounded width.
			binLowEdges.Add(Math.Max(binCount * binSizeMeters, maxDistance));

			// calculate the volume at each distance
			foreach (var haulObj in trips) {
				var binNum = (int)(haulObj.Length / binSizeMeters);
				// Trips longer than the last bin are counted in the last bin.
				if (binNum >= binCount) { // don't let the index go out of bounds if we don't go out to enough distance
					binNum = binCount - 1;
				}
				totalVols[binNum] += haulObj.Volume;
				totalVolumeDistance[binNum] += haulObj.Volume * haulObj.Length;
			}

			for (var binNum = 0; binNum < binCount; binNum++) {
				results.Add(new DistanceBin(binLowEdges[binNum], binLowEdges[binNum + 1], totalVols[binNum], totalVolumeDistance[binNum]));
			}
			return results;
		}

		/// <summary>
		/// Get a list of grid index points for all grid pixels with a positive value.
		/// </summary>
		/// <param name="grid"></param>
		/// <param name="nullValue"></param>
		/// <returns></returns>
		public static List<XYZPoint> GetListOfFillPixels(double[,] grid, double nullValue) {
			var xLen = grid.GetLength(0);
			var yLen = grid.GetLength(1);
			var fillLocations = new List<XYZPoint>();
			for (int i = 0; i < xLen; i++) {
				for (int j = 0; j < yLen; j++) {
					if ((grid[i, j] != nullValue) && (grid[i, j] > 0)) {
						fillLocations.Add(new XYZPoint(i, j, grid[i, j]));
					}
				}
			}
			return fillLocations;
		}

		/// <summary>
		/// Get a list of grid index points for all grid pixels with a negative value.
		/// </summary>
		/// <param name="grid"></param>
		/// <param name="nullValue"></param>
		/// <returns></returns>
		public static List<XYZPoint> GetListOfCutPixels(double[,] grid, double nullValue) {
			var xLen = grid.GetLength(0);
			var yLen = grid.GetLength(1);
			var cutLocations = new List<XYZPoint>();
			for (int i = 0; i < xLen; i++) {
				for (int j = 0; j < yLen; j++) {
					if ((grid[i, j] != nullValue) && (grid[i, j] < 0)) {
						cutLocations.Add(new XYZPoint(i, j, grid[i, j]));
					}
				}
			}

			return cutLocations;
		}
	}
}
