/*
 * Static helpers shared by the optimisation code: tolerance comparison of elevations, one-letter
 * tags for variable types, and an in-place partial shuffle.
 */
using System;

namespace OptimisationHelpers;

public static class OptimisationHub
{
    public const int PROGRESS_UNCHANGED_CHECK_FOR_EXIT = 9999;
    public const double SLACK_MAX_PIXEL_DIFFERENCE = 10.0;
    public const double DefaultElevationEpsilon = 1e-8;

    /// <summary>
    /// Strict comparison: values exactly one precision apart count as different.
    /// </summary>
    public static bool NearlyEqual(double d1, double d2, double precision = DefaultElevationEpsilon) => Math.Abs(d1 - d2) < precision;

    /// <summary>
    /// Convert an <see cref="OmniVarType"/> to its corresponding initial (cut and fill in lower case, directions in upper case).
    /// </summary>
    public static string VarInitial(this OmniVarType varType) =>
        varType switch
        {
            OmniVarType.Cut => "c",
            OmniVarType.Fill => "f",
            OmniVarType.Left => "L",
            OmniVarType.Top => "T",
            OmniVarType.Right => "R",
            OmniVarType.Bottom => "B",
            _ => "U",
        };

    /// <summary>
    /// Fisher–Yates shuffle of only the first usedLength items, so later items stay put. Next(n--)
    /// picks k from the unshuffled prefix and then swaps it into the last open slot.
    /// </summary>
    public static void Shuffle<T>(this Random rng, T[] array, int usedLength)
    {
        int n = usedLength;
        while (n > 1)
        {
            int k = rng.Next(n--);
            T temp = array[n];
            array[n] = array[k];
            array[k] = temp;
        }
    }
}
