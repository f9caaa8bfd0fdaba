using System;
using System.Collections.Generic;
using System.ComponentModel;
using CommonLib.HelperCode;
using MapLib;
using System.Windows;
using System.Linq;
using System.Threading;
using System.IO;

namespace ControlPlaneOfBestFit
{
	public class GilgaiBustingHelpers
	{
		#region DepressionBreachingHelpers

		/// <summary>
		/// Works on a clone, so the source raster keeps its elevations; the breach lines are not
		/// returned.
		/// </summary>
		public static RasterStore GetBreachedRasterStore(RasterStore rasterStoreSource,
	  ProgressChangedEventHandler progressChangedEventHandler, CancellationToken cancellationToken = default)
		{
			RasterStore rasterStoreDestination = RasterMorphs.Clone(rasterStoreSource);
			BreachDepressions(rasterStoreDestination, cancellationToken: cancellationToken, reportProgress: progressChangedEventHandler);
			return rasterStoreDestination;
		}

		public class Breach
		{
			public int ClumpPixels { get; set; }                //number of pixels on the id'ed clump. Could be used as proxy for size of depression
			public List<Point<int>> Line { get; set; }          //(column,row) of the pixels mapped onto the breach line (Longest Flow Path, LFP). Each consecutive pair of pixels differ at most by 1px horizontally or vertically (lag distance = 1, cardinal directions only)
		}

		/// <summary>
		/// Changes raster in place and returns one Breach per outlet handled. perPixelDrop is the
		/// small lowering applied to a cell that ties with the cell it was reached from.
		/// </summary>
		public static List<Breach> BreachDepressions(RasterStore raster,
		double perPixelDrop = 0.00001, ProgressChangedEventHandler reportProgress = null, CancellationToken cancellationToken = default)
		{
			if (raster == null)
				throw new ArgumentNullException(nameof(raster));

			var result = new List<Breach>();
			reportProgress?.Invoke(null, new ProgressChangedEventArgs(0, @"Starting breaching depressions"));
			// these two helpers add a little roughness to avoid really flat runs of cells, which can create clumps of filled depressions that are bigger than actual depressions
			DepressionFiller.RoughenFlats(raster);
			RasterStore filledGrid = null;
			var hasDepressions = true;
			// Repeats until GetDepressionsClumps reports an error message; breaching one
			// depression can leave or uncover others, so the fill is redone each pass.
			while (hasDepressions)
			{
				reportProgress?.Invoke(null, new ProgressChangedEventArgs(0, @"Finding depressions"));
				filledGrid = DepressionFiller.FillDepressions(raster, reportProgress, cancellationToken);
				// The message text decides the exit: any non-empty message ends the loop, and only
				// this exact string tries flat elimination first.
				var (errorMessage, depressions) = DepressionFiller.GetDepressionsClumps(raster, filledGrid, reportProgress);
				// if the filled depression grid has no depressions, we're either done (no depressions left) or we need to fill flat areas (no outlets), then try again
				if (errorMessage == @"No depressions were found!")
				{
					cancellationToken.ThrowIfCancellationRequested();
					reportProgress?.Invoke(null, new ProgressChangedEventArgs(0, @"Eliminating flats"));
					// this method returns a boolean for whether the raster had been modified; no modification means there are no flats and we're done
					if (DepressionFiller.EliminateFlatRunClumps(raster))
					{
						reportProgress?.Invoke(null, new ProgressChangedEventArgs(0, @"Finding depressions"));
						// The grid filled here replaces filledGrid; the clumps below are found against
						// the fill from after flat elimination.
						filledGrid = DepressionFiller.FillDepressions(raster, reportProgress);
						(errorMessage, depressions) = DepressionFiller.GetDepressionsClumps(raster, filledGrid, reportProgress);
					}
				}
				var depressionClumps = depressions;
				// Good exit case - depressions is not null, so there are depressions left over
				if (!string.IsNullOrEmpty(errorMessage)) hasDepressions = false;
				else
				{
					cancellationToken.ThrowIfCancellationRequested();
					reportProgress?.Invoke(null, new ProgressChangedEventArgs(0, $@"Breaching {depressions.ClumpMembers.Count} depressions."));
					if (string.IsNullOrEmpty(errorMessage))
					{
						//find all outlets
						var outlets = DepressionFiller.GetDepressionOutlets(raster, filledGrid, depressionClumps);
						var rasterData = raster.GetGrid();
						foreach (var outlet in outlets)
						{
							// Clump members are row-major cell indices, turned into (column,row)
							// points so they can be matched against neighbours.
							var clumpMembersPixels = depressionClumps.ClumpMembers[outlet.Key].Select(c => GridHelpers.GetRowMajorOrderPoint(raster.ColumnCount, raster.RowCount, (uint)c)).ToList();
							//find start and end cells (points) for breach line

							//1. top is lowest outlet on the downstream side of a depression clump
							var endpoint = GridHelpers.GetGridLocation_Obsolete(raster.Envelope, rasterData, outlet.Value);
							var top = endpoint;
							//2. bottom is on the on the other side of the depression (not a part of depression clump)
							var steeperNeighbor = top;

							var breachLine = new List<Point<int>>() { steeperNeighbor };

							//2.1 first, steepest descend from the top to the inside of a region
							// use the neighbor cell with the lowest elevation inside the clump (unstill it goes up)
							bool keepGoing = true;
							while (keepGoing)
							{
								// Descends inside the clump: each step moves to the last neighbour
								// whose elevation is at or below the lowest seen so far, and stops
								// when none qualifies.
								var value = rasterData[steeperNeighbor.X, steeperNeighbor.Y];
								bool foundNeighbor = false;
								Point<int> lowestNeighbor = new Point<int>();
								foreach (var neighbor in GridHelpers.GetAllNeighbors(steeperNeighbor, rasterData, raster.NullValue,
													  raster.ColumnCount, raster.RowCount))
								{
									var neighborValue = rasterData[neighbor.X, neighbor.Y];
									if (neighborValue <= value && clumpMembersPixels.Contains(neighbor))
									{
										lowestNeighbor = neighbor;
										foundNeighbor = true;
										value = neighborValue;
									}
								}
								keepGoing = foundNeighbor;
								if (keepGoing)
								{
									// A tied neighbour is lowered by perPixelDrop so the path
									// always descends; the same cell is then strictly higher than
									// it was and cannot be picked again.
									if (rasterData[lowestNeighbor.X, lowestNeighbor.Y] == rasterData[steeperNeighbor.X, steeperNeighbor.Y])
										rasterData[lowestNeighbor.X, lowestNeighbor.Y] -= perPixelDrop;
									breachLine.Add(lowestNeighbor);
									steeperNeighbor = lowestNeighbor;
								}
							}
							// Always true, because breachLine starts with the outlet cell.
							if (breachLine.Any())
							{
								//2.2 go up (steepest descend) up to the outside until higher than the crest (if we pass it before
								// going up, then stop). 
								steeperNeighbor = endpoint;
								var middle = new List<Point<int>>() { steeperNeighbor };

								//see if any neighbor is steeper than the one inside the clump
								var crestElevationInside = rasterData[breachLine.Last().X, breachLine.Last().Y];
								keepGoing = true;
								while (keepGoing)
								{
									var value = rasterData[steeperNeighbor.X, steeperNeighbor.Y];
									bool foundNeighbor = false;
									Point<int> newMiddle = new Point<int>();
									foreach (var neighbor in GridHelpers.GetAllNeighbors(steeperNeighbor, rasterData, raster.NullValue,
														 raster.ColumnCount, raster.RowCount))
									{
										var neighborValue = rasterData[neighbor.X, neighbor.Y];
										// Same steepest-descent rule, restricted to cells outside
										// the clump, starting again from the outlet.
										if (neighborValue <= value && !clumpMembersPixels.Contains(neighbor))
										{
											newMiddle = neighbor;
											foundNeighbor = true;
											value = neighborValue;
										}
									}
									keepGoing = foundNeighbor;
									if (keepGoing)
									{
										middle.Add(newMiddle);
										if (rasterData[newMiddle.X, newMiddle.Y] == rasterData[steeperNeighbor.X, steeperNeighbor.Y])
											rasterData[newMiddle.X, newMiddle.Y] -= perPixelDrop;
										//if we get high enough, done. This prevents too long of a breach line. The goal is to
										//give water some place to go; doesn't have to be as far as possible
										if (crestElevationInside > value)
											break;
										steeperNeighbor = newMiddle;
									}
								}

								//flip breachLine
								breachLine.Reverse();
								//and then combine the two
								var finalLine = breachLine.Union(middle).ToList();
								//adjust elevations of finalLine
								var topElevation = rasterData[finalLine[0].X, finalLine[0].Y];
								var bottomElevation = rasterData[finalLine[finalLine.Count - 1].X, finalLine[finalLine.Count - 1].Y];
								// Forces a fall of at least 0.01 from the first cell to the last
								// so the channel drains.
								if (bottomElevation >= topElevation) bottomElevation = topElevation - 0.01; //small slope in case they are same height
								var rise = topElevation - bottomElevation;
								// Cannot be zero here because a line of one cell would have equal
								// top and bottom, and the check above then sets rise to 0.01 with
								// run 0; a single cell gives a division by zero, yielding
								// infinity.
								var run = finalLine.Count - 1;
								// Spreads the fall evenly; for example top 10.0, bottom 9.4 and 4
								// cells give run 3, slope 0.2 and elevations 9.8, 9.6, 9.4.
								var slope = rise / run;
								var nextElevation = topElevation;
								foreach (var point in finalLine.Skip(1))
								{
									nextElevation = nextElevation - slope;
									rasterData[point.X, point.Y] = nextElevation;
								}
								result.Add(new Breach()
								{
									Line = finalLine.Distinct().ToList(),
									ClumpPixels = clumpMembersPixels.Count
								});
							}
						}
						// Writes the edited grid back once, after all outlets in this pass have
						// been cut.
						raster.SetGrid(rasterData);
					}
				}
			}
			reportProgress?.Invoke(null, new ProgressChangedEventArgs(100, @"Done"));
			return result;
		}
		#endregion
	}

}
