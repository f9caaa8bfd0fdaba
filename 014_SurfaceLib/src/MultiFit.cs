using System;
using System.Collections.Generic;
using System.Linq;

using CommonLib.HelperCode;
using SurfaceLib.HelperCode;

namespace SurfaceLib
{
  /// <summary>
  /// Fits a chain of ground segments into a design grade and blends between segments when reading
  /// it back. Slopes are compared as percent grades with the sign flipped: a slope of -0.02 counts
  /// as a grade of 2 against minSlope and maxSlope.
  /// </summary>
  public static class MultiFit
  {
    /// <summary>
    /// Returns one new plane per input plane, in the same order. Each new plane after the first
    /// starts at the height where the previous new plane ended, so the design line has no steps at
    /// the joints.
    /// </summary>
    public static List<StripSegmentParams> TraditionalMultifit(double minSlope, double maxSlope, bool calculateOnlyCuts, double targetCutFillRatio, List<StripSegmentParams> listOfPlanes, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
    {
      List<StripSegmentParams> listOfNewPlanes = new List<StripSegmentParams>(listOfPlanes.Count);
      // Holds the station where the next plane must start. It is only read from the second plane
      // onward, where it has been set to the previous plane's Maximum.
      double previousMin = listOfPlanes.Count > 0 ? listOfPlanes[0].Minimum : 0;
      double previousEndZ = double.NaN;
      for (int i = 0; i < listOfPlanes.Count; i++)
      {
        cancellationToken.ThrowIfCancellationRequested();

        double minStation = listOfPlanes[i].Minimum;
        double maxStation = listOfPlanes[i].Maximum;
        // Given the n points p1...pn on the profile, calculate the gradient going from p1 to p2. Use the point halfway between p1 and p2 as the start, and the halfway point between pn-1 and pn as the end.
        double bestSlope;
        // The first plane aims from its own start height to the midpoint between its end and the
        // next plane's start. With only one plane this branch is skipped and the last-plane branch
        // applies.
        if (i == 0 && listOfPlanes.Count > 1)
        {
          bestSlope = ((listOfPlanes[i].EndValue() + listOfPlanes[i + 1].StartValue()) / 2
                        - listOfPlanes[i].StartValue()) /
                       (maxStation - minStation);
        }
        // Last point
        else if (i == listOfPlanes.Count - 1)
        {
          // The last plane has no neighbour to aim at, so it keeps its fitted slope. That slope is
          // still clamped below.
          bestSlope = listOfPlanes[i].PrimaryFitParams.Slope; // Last point, can't do anything about it
        }
        // Use last found z as first value to determine slope to this point
        else
        {
          // Aims from the previous design end height, not the ground, so any earlier clamping
          // carries forward.
          bestSlope = ((listOfPlanes[i].EndValue() + listOfPlanes[i + 1].StartValue()) / 2
                       - listOfNewPlanes[i - 1].EndValue()) /
                      (maxStation - minStation);
        }

        double slope;
        // Example with minSlope -5 and maxSlope 5: a bestSlope of 0.08 gives a grade of -8, which
        // is clamped to a slope of 0.05.
        if (-100 * bestSlope < minSlope)
        {
          slope = (minSlope / -100);
        }
        else if (-100 * bestSlope > maxSlope)
        {
          slope = (maxSlope / -100);
        }
        else
        {
          slope = bestSlope;
        }

        double b;
        if (i == 0)
        {
          b = listOfPlanes[i].StartValue() - slope * listOfPlanes[i].Minimum;
        }
        else
        {
          // The intercept is chosen so this plane passes through previousEndZ at previousMin,
          // which keeps the joint continuous.
          b = previousEndZ - slope * previousMin;
        }

        listOfNewPlanes.Add(new StripSegmentParams(listOfPlanes[i], slope, b));
        // A clamped slope pulls the line away from the ground, so earlier planes are shifted to
        // rebalance cut and fill. backAdjustOffsets can replace the last plane, so its slope and
        // intercept are read back before the end height is taken.
        if (slope != bestSlope && calculateOnlyCuts == false)
        {
          backAdjustOffsets(listOfPlanes, listOfNewPlanes, minSlope, maxSlope, targetCutFillRatio);
          b = listOfNewPlanes[listOfNewPlanes.Count - 1].PrimaryFitParams.Intercept;
          slope = listOfNewPlanes[listOfNewPlanes.Count - 1].PrimaryFitParams.Slope;
        }

        previousMin = maxStation;
        previousEndZ = slope * maxStation + b;
      }

      return listOfNewPlanes;
    }

    /// <summary>
    /// Shifts the new planes up or down toward the target cut-to-fill ratio. The ratio is
    /// approximate because each call moves the line only once.
    /// </summary>
    private static void backAdjustOffsets(List<StripSegmentParams> listOfPlanes, List<StripSegmentParams> listOfNewPlanes, double minSlope, double maxSlope, double targetCutFillRatio)
    {
      // Calculate how much to wriggle in total
      double newPlaneEndZ = listOfNewPlanes[listOfNewPlanes.Count - 1].EndValue();
      // The desired ratio is: Cut / Fill
      //  so desired total fill = 1 / (t + 1) % of total offset
      //  so desired total cut = t / (t + 1) % of total offset
      double desiredTotalFill = 1 / (targetCutFillRatio + 1);

      // Need the new ground level at end of last processed segment
      double groundLevelAtSegmentEnd;
      // When every plane has been processed there is no next plane, so the ground end height is
      // used as it stands.
      if (listOfNewPlanes.Count == listOfPlanes.Count)
      {
        groundLevelAtSegmentEnd = listOfPlanes[listOfNewPlanes.Count - 1].EndValue();
      }
      else
      {
        // Estimate the ground level at the end it would be assuming the slope was maintained through all segments after the last processed
        groundLevelAtSegmentEnd = (listOfPlanes[listOfNewPlanes.Count - 1].EndValue()
                                   + listOfPlanes[listOfNewPlanes.Count].StartValue()) / 2;
      }
      // If the design ends below the ground, the planes must move up. Otherwise they must move
      // down.
      bool wriggleUpwards = newPlaneEndZ < groundLevelAtSegmentEnd;

      // Planes after this index sit at their slope limit and cannot tilt any further, so only the
      // plane at this index is re-sloped.
      int startIndex = getIndexOfLastPlaneWithWriggleRoom(listOfNewPlanes, wriggleUpwards, minSlope, maxSlope);

      // Need to work out an average offset across the plane segments from startIndex
      double totalOffset = calculateAverageOffset(listOfPlanes, listOfNewPlanes, startIndex,
                                 listOfNewPlanes.Count - 1);

      // Wriggle the delta by a proportion of the total to satisfy desired fill / cut ratio
      // Note this ratio is only wriggled once, rather than adjusted again and again to find an 
      //   exact ratio, so it is only approximate

      if (startIndex == 0)
      {
        // All planes have space to move, adjust all offsets the same amount
        for (int i = 0; i < listOfNewPlanes.Count; i++)
        {
          double slope = listOfNewPlanes[i].PrimaryFitParams.Slope;
          double intercept = listOfNewPlanes[i].PrimaryFitParams.Intercept - totalOffset * desiredTotalFill;
          listOfNewPlanes[i] = new StripSegmentParams(listOfNewPlanes[i], slope, intercept);
        }
        return;
      }

      // Need to adjust startIndex plane for the first time
      double newEndZ = listOfNewPlanes[startIndex].EndValue() - (totalOffset * desiredTotalFill);
      // The plane keeps its start height and tilts toward the shifted end, so the joint with the
      // plane before it does not move.
      double optimalGradient = (newEndZ - listOfNewPlanes[startIndex].StartValue()) / (listOfNewPlanes[startIndex].Maximum - listOfNewPlanes[startIndex].Minimum);

      // No need to check for step change as this is the first time we do this loop

      bool despiked = false;
      if (wriggleUpwards)
      {
        // What is the maximum steepness we allow - this will be a positive value as it is wriggle upwards only
        if (-100 * optimalGradient < minSlope)
        {
          despiked = true;
          optimalGradient = (minSlope / -100);
        }
      }
      // Wriggle downwards now
      else if (-100 * optimalGradient > maxSlope)
      {
        despiked = true;
        optimalGradient = (maxSlope / -100);
      }

      // Recomputed from the start height so the end height matches a gradient that may have been
      // clamped.
      newEndZ = listOfNewPlanes[startIndex].StartValue() + optimalGradient * (listOfNewPlanes[startIndex].Maximum - listOfNewPlanes[startIndex].Minimum);
      // Work out how much wriggle there is left to go
      totalOffset = (listOfNewPlanes[startIndex].EndValue() - newEndZ) / desiredTotalFill;
      double newIntercept = newEndZ - optimalGradient * listOfNewPlanes[startIndex].Maximum;
      listOfNewPlanes[startIndex] =
        new StripSegmentParams(listOfNewPlanes[startIndex], optimalGradient, newIntercept);

      // Already know the gradient of the previous plane, so just offset
      for (int i = startIndex + 1; i < listOfNewPlanes.Count; i++)
      {
        newIntercept = listOfNewPlanes[i].PrimaryFitParams.Intercept - totalOffset * desiredTotalFill;
        listOfNewPlanes[i] =
          new StripSegmentParams(listOfNewPlanes[i], listOfNewPlanes[i].PrimaryFitParams.Slope,
            newIntercept);
      }

      // Recurse if we needed to despike
      if (despiked)
      {
        // After a clamp, another plane further back may still have room to move, so the whole
        // search runs again on the updated planes.
        backAdjustOffsets(listOfPlanes, listOfNewPlanes, minSlope, maxSlope, targetCutFillRatio);
      }
    }

    /// <summary>
    /// Searches from the last plane backward. The 1e-9 margin stops a plane that sits exactly at
    /// its limit from counting as free. When no plane qualifies the result is 0, the same as when
    /// the first plane qualifies.
    /// </summary>
    private static int getIndexOfLastPlaneWithWriggleRoom(List<StripSegmentParams> listOfPlanes, bool wriggleUpwards, double minSlope, double maxSlope)
    {
      int startIndex = 0;
      for (int i = listOfPlanes.Count - 1; i >= 0; i--)
      {
        if (wriggleUpwards)
        {
          // For this to return true, the slope needs to be strictly greater than the minimum
          if (-100 * listOfPlanes[i].PrimaryFitParams.Slope - minSlope > 0.000000001)
          {
            return i;
          }
        }
        else
        {
          // For this to return true, the slope needs to be strictly less than the maximum
          if (maxSlope - -100 * listOfPlanes[i].PrimaryFitParams.Slope > 0.000000001)
          {
            return i;
          }
        }
      }

      return startIndex;
    }

    private static double calculateAverageOffset(List<StripSegmentParams> listOfPlanes, List<StripSegmentParams> listOfNewPlanes, int startIndex, int endIndex)
    {
      double avgOffset = 0;
      for (int j = startIndex; j <= endIndex; j++)
      {
        // Positive values mean the design end is above the ground end.
        double offsetDelta = listOfNewPlanes[j].EndValue() - listOfPlanes[j].EndValue();
        if (j == startIndex)
        {
          avgOffset = offsetDelta;
        }
        else
        {
          // Running mean of the end offsets. Example: offsets 2, 4 and 6 average to 4.
          avgOffset = (offsetDelta + avgOffset * (j - startIndex)) / (j - startIndex + 1);
        }
      }

      return avgOffset;
    }

    internal static double GetElevationFromPlanes(List<StripSegmentParams> listOfPlaneParameters, double distance, double sideways = double.NaN)
    {
      // Returns NaN for a null list or an empty list.
      if(!(listOfPlaneParameters?.Any() ?? false))
      {
        return double.NaN;
      }
      // Also returns NaN when the distance falls outside every plane.
      return findSlopeParamsInterpolated(listOfPlaneParameters, distance)?.GetElevation(distance, sideways) ?? double.NaN;
    }

    private static StripSegmentParams findSlopeParamsInterpolated(List<StripSegmentParams> planes, double distance)
    {
      StripSegmentParams closestPlaneParams = null;

      for (int c = 0; c < planes.Count; c++)
      {
        StripSegmentParams tempPlane = planes[c];
        if (distance >= tempPlane.Minimum && distance <= tempPlane.Maximum)
        {
          // A plane without secondary fit parameters is returned as it stands, with no blending.
          if(tempPlane.SecondaryFitParams == null)
          {
            return tempPlane;
          }

          // This copy is the one that gets modified, so the planes in the list are never changed
          // by the blending below.
          closestPlaneParams = new StripSegmentParams(tempPlane, tempPlane.PrimaryFitParams.Slope, tempPlane.PrimaryFitParams.Intercept);
          double middle = tempPlane.Middle;
          // Blending needs secondary fit parameters on both planes. Otherwise the current plane is
          // used without blending.
          if (distance < middle && c > 0 && tempPlane.SecondaryFitParams != null && planes[c - 1].SecondaryFitParams != null)
          {
            StripSegmentParams prevPlane = planes[c - 1];
            double middlePrev = 0.5 * (prevPlane.Minimum + prevPlane.Maximum);
            // m1 is 1 at this plane's middle and 0 at the neighbour's middle. Example: with
            // middles at 10 and 30, a distance of 25 gives m1 = 0.75.
            double m1 = (distance - middlePrev) / (middle - middlePrev);
            double m2 = 1 - m1;
            // Interpolated plane between current and previous gradient.
            closestPlaneParams.PrimaryFitParams = new LinearBestFitParams(
                  m1 * closestPlaneParams.PrimaryFitParams.Slope
                  + m2 * prevPlane.PrimaryFitParams.Slope,
                  m1 * closestPlaneParams.PrimaryFitParams.Intercept
                  + m2 * prevPlane.PrimaryFitParams.Intercept,
                  m1 * closestPlaneParams.PrimaryFitParams.MeanX
                  + m2 * prevPlane.PrimaryFitParams.MeanX
                );
            // Estimate the elevation at previous plane center point using current gradient (m1) and previous offset (m2)
            double prevInterpolatedElevation = m1 * tempPlane.PrimaryFitParams.GetY(middle) + m2 * prevPlane.PrimaryFitParams.GetY(middlePrev);
            // Move the plane by half the distance towards the actual elevation 
            double offset = 0.5 * (closestPlaneParams.PrimaryFitParams.GetY(distance) - prevInterpolatedElevation);
            // Only half of the gap is removed, so the blended height falls between the blended
            // line and the estimate.
            closestPlaneParams.PrimaryFitParams.Intercept -= offset;

            closestPlaneParams.SecondaryFitParams = new LinearBestFitParams(
                          m1 * closestPlaneParams.SecondaryFitParams.Slope
                          + m2 * prevPlane.SecondaryFitParams.Slope,
                          m1 * closestPlaneParams.SecondaryFitParams.Intercept
                          + m2 * prevPlane.SecondaryFitParams.Intercept,
                          m1 * closestPlaneParams.SecondaryFitParams.MeanX
                          + m2 * prevPlane.SecondaryFitParams.MeanX
                          );
            break;
          }

          if (distance > middle && c < planes.Count - 1 && tempPlane.SecondaryFitParams != null && planes[c + 1].SecondaryFitParams != null)
          {
            StripSegmentParams nextPlane = planes[c + 1];
            double middleNext = 0.5 * (nextPlane.Minimum + nextPlane.Maximum);
            double m1 = (distance - middleNext) / (middle - middleNext);
            double m2 = 1 - m1;
            // Interpolated plane between current and next gradient.
            closestPlaneParams.PrimaryFitParams = new LinearBestFitParams(
                  m1 * closestPlaneParams.PrimaryFitParams.Slope
                  + m2 * nextPlane.PrimaryFitParams.Slope,
                  m1 * closestPlaneParams.PrimaryFitParams.Intercept
                  + m2 * nextPlane.PrimaryFitParams.Intercept,
                  m1 * closestPlaneParams.PrimaryFitParams.MeanX
                  + m2 * nextPlane.PrimaryFitParams.MeanX
                );

            // Estimate the elevation at this plane center point using current gradient (m1) and next offset (m2)
            double nextInterpolatedElevation = m1 * tempPlane.PrimaryFitParams.GetY(middle) + m2 * nextPlane.PrimaryFitParams.GetY(middleNext);
            // Move the plane by half the distance towards the actual elevation 
            double offset = 0.5 * (closestPlaneParams.PrimaryFitParams.GetY(distance) - nextInterpolatedElevation);
            closestPlaneParams.PrimaryFitParams.Intercept -= offset;

            closestPlaneParams.SecondaryFitParams = new LinearBestFitParams(
                          m1 * closestPlaneParams.SecondaryFitParams.Slope
                          + m2 * nextPlane.SecondaryFitParams.Slope,
                          m1 * closestPlaneParams.SecondaryFitParams.Intercept
                          + m2 * nextPlane.SecondaryFitParams.Intercept,
                          m1 * closestPlaneParams.SecondaryFitParams.MeanX
                          + m2 * nextPlane.SecondaryFitParams.MeanX
                          );
            break;
          }
          // The first plane that contains the distance decides the result, even if a later plane
          // would also contain it.
          break;
        }
      }
      return closestPlaneParams;
    }
  }
}
