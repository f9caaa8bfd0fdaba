/*
 * Holds the user-set limits for a drain profile and checks them for clashes before optimisation.
 * The limits are point count, length, elevation bounds at each end, slope bounds and a cut/fill
 * ratio. Elevations and lengths are stored in metres and slopes as fractions; the per-cent
 * properties and Meters2AnyLengthUnits convert only for input or display. Validate needs
 * PointsCount and DrainLengthM set first and throws if they are not. It then returns every clash
 * it finds, including falls that the endpoint bounds force beyond what the slope bounds allow.
 */
using System;
using System.Collections.Generic;
using static NGettext.Wpf.Translation;

namespace OptimisationHelpers;

public class DrainBalanceLimits    // From inputs, for both inputs and limits
{
    public enum LengthTypes : byte { Meters, Feet, Inches, Millimeters };
    public int PointsCount;
    public double DrainLengthM;
    /// <summary>
    /// Metres in one foot; converting metres to feet divides by it, so 3.048 m becomes 10 ft.
    /// </summary>
    public const double FEET_TO_METERS_MULTIPLIER = 0.3048;

    /// <summary>
    /// Converts a metre value into the chosen display unit, e.g. 0.5 m gives 500 mm or about 19.69
    /// in; an unknown enum value passes through unchanged.
    /// </summary>
    public double Meters2AnyLengthUnits(LengthTypes lengthType, double value) =>
        lengthType switch
        {
            LengthTypes.Meters => value,
            LengthTypes.Feet => value / FEET_TO_METERS_MULTIPLIER,
            LengthTypes.Inches => value * 39.3700787,
            LengthTypes.Millimeters => value * 1000.0,
            _ => value,
        };

    /// <summary>
    /// Unit suffix matching Meters2AnyLengthUnits, used when formatting clash messages; an unknown
    /// value gets no suffix.
    /// </summary>
    public static string CurrentLengthUnitAbbreviation(LengthTypes lengthType) =>
            lengthType switch
            {
                LengthTypes.Meters => "m",
                LengthTypes.Feet => "ft",
                LengthTypes.Inches => "in",
                LengthTypes.Millimeters => "mm",
                _ => string.Empty
            };

    public LengthTypes LengthType { get; set; }
    public double CutFillRatio { get; set; } = 1.2;
    /// <summary>
    /// Slope bounds default to 0 and 0.01 (0% to 1%), so both apply unless a caller assigns null.
    /// </summary>
    public double? MinSlopeFraction { get; set; } = 0.0;
    public double? MaxSlopeFraction { get; set; } = 0.01;
    public DrainBalanceLimits() { }

    public double PointSpacingM
    {
        // Spacing is length over the number of gaps: 100 m with 11 points gives 10 m. The setter
        // keeps PointsCount and rescales DrainLengthM instead, so PointsCount must be set first.
        get => DrainLengthM / (PointsCount - 1);
        set => DrainLengthM = value * (PointsCount - 1);
    }
    public double? MinStartElevationM { get; set; }
    public double? MaxStartElevationM { get; set; }
    public double? MinEndElevationM { get; set; }
    public double? MaxEndElevationM { get; set; }

    /// <summary>
    /// A null bound means unconstrained; the HasBoth checks gate the min-above-max comparisons in
    /// Validate.
    /// </summary>
    public bool HasAStartLimit => MinStartElevationM != null || MaxStartElevationM != null;
    public bool HasBothStartLimits => MinStartElevationM != null && MaxStartElevationM != null;
    public bool HasAnEndLimit => MinEndElevationM != null || MaxEndElevationM != null;
    public bool HasBothEndLimits => MinEndElevationM != null && MaxEndElevationM != null;
    public bool HasASlopeLimit => MinSlopeFraction != null || MaxSlopeFraction != null;
    public bool HasBothSlopeLimits => MinSlopeFraction != null && MaxSlopeFraction != null;
    /// <summary>
    /// Null passes through; setting 1.5 per cent stores 0.015.
    /// </summary>
    public double? MinSlopePerCent { get => MinSlopeFraction * 100; set => MinSlopeFraction = value * 0.01; }
    public double? MaxSlopePerCent { get => MaxSlopeFraction * 100; set => MaxSlopeFraction = value * 0.01; }


    /// <summary>
    /// <para>Produce a list of errors for conditions that suggest clashing constraints.</para>
    /// <para>Target types are excluded because it is hard to articulate that form of clash properly.</para>
    /// </summary>
    public List<ConstraintClashException> Validate()
    {
        // These two are hard preconditions and throw rather than being reported, because the fall
        // checks below divide by and multiply with the length.
        if (PointsCount <= 1) throw new InvalidModelException(_("Drain model limits must include at least two points to provide full validation"));
        if (DrainLengthM <= 0) throw new InvalidModelException(_("Drain model limits must include drain length to provide full validation"));
        var result = new List<ConstraintClashException>();
        // Written as a negated comparison so that a NaN ratio is reported too.
        if (!(CutFillRatio > 0))
            result.Add(new ConstraintClashException(_("Cut/Fill Ratio must be more than zero"), ConstraintType.CutFillRatio));

        if (HasBothStartLimits && MinStartElevationM > MaxStartElevationM)
            result.Add(new ConstraintClashException(_("Drain start lower bound must be below upper bound"), ConstraintType.DrainStartB));

        if (HasBothEndLimits && MinEndElevationM > MaxEndElevationM)
            result.Add(new ConstraintClashException(_("Drain end lower bound must be below upper bound"), ConstraintType.DrainEndB));

        if (HasBothSlopeLimits && MinSlopeFraction > MaxSlopeFraction)
            result.Add(new ConstraintClashException(_("Drain slope lower limit must be below upper limit"), ConstraintType.DirSlopeUB | ConstraintType.DirSlopeLB));

        // This is where it gets a little tricky.
        // I didn't want to define a hard default on slopes (or ignore any slope constraint coming from endpoint limits), but default max or min slopes may need to be assured to pull this off.
        // We know that a significant minimum slope will force there to be a decent drop in drain height.
        // WE KNOW that a significant maximum slope will make the potential drop in drain height down the slope impossible.

        double maxPotentialDrainHeightToEnd = MaxSlopeFraction.GetValueOrDefault() * DrainLengthM;
        // Smallest fall the endpoints allow: lowest start minus highest end. With start at least
        // 10 m, end at most 8 m and max slope 0.01 over 100 m, the forced 2 m exceeds the 1 m
        // allowed, so the clash suggests 2.0%. GetValueOrDefault only avoids exceptions; the null
        // checks decide whether the test applies.
        double bestPossibleDrop = MinStartElevationM.GetValueOrDefault() - MaxEndElevationM.GetValueOrDefault();
        if (MinStartElevationM != null && MaxEndElevationM != null && MaxSlopeFraction != null && maxPotentialDrainHeightToEnd < bestPossibleDrop)
        {
            // Falls are shown in the selected unit, while the suggested percentage comes straight
            // from the metre values.
            result.Add(new ConstraintClashException(
                    _("Fall forced by endpoint limits: ") + $"{Meters2AnyLengthUnits(LengthType, bestPossibleDrop):0.00}{CurrentLengthUnitAbbreviation(LengthType)}." + Environment.NewLine +
                    _("Slope allows only: ") + $"{Meters2AnyLengthUnits(LengthType, maxPotentialDrainHeightToEnd):0.00}{CurrentLengthUnitAbbreviation(LengthType)}." + Environment.NewLine +
                    _("It is suggested that you relax endpoint limits or increase max slope to: ") + $"{100 * bestPossibleDrop / DrainLengthM:0.0}%.",
                    ConstraintType.DirSlopeUB
            ));
        }

        double minPotentialDrainHeightToEnd = MinSlopeFraction.GetValueOrDefault() * DrainLengthM;
        // Largest fall the endpoints allow: highest start minus lowest end. A min slope of 0.02
        // over 100 m needs 2 m; with start at most 10 m and end at least 9 m only 1 m is possible,
        // so the clash suggests 1.0%.
        double worstPossibleDrop = MaxStartElevationM.GetValueOrDefault() - MinEndElevationM.GetValueOrDefault();
        if (MaxStartElevationM != null && MinEndElevationM != null && MinSlopeFraction != null && minPotentialDrainHeightToEnd > worstPossibleDrop)
        {
            result.Add(new ConstraintClashException(
                _("Fall forced by min slope limit: ") + $"{Meters2AnyLengthUnits(LengthType, minPotentialDrainHeightToEnd):0.00}{CurrentLengthUnitAbbreviation(LengthType)}." + Environment.NewLine +
                _("Endpoint limits allow only: ") + $"{Meters2AnyLengthUnits(LengthType, worstPossibleDrop):0.00}{CurrentLengthUnitAbbreviation(LengthType)}." + Environment.NewLine +
                _("It is suggested that you relax endpoint limits or decrease min slope to: ") + $"{100 * worstPossibleDrop / DrainLengthM:0.0}%.",
                ConstraintType.DirSlopeLB
        ));
        }

        // An empty list means no clash was found; the checks do not stop at the first one.
        return result;
    }

}
