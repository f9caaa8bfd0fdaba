/*
 * Holds the optimiser's depth and slope settings and reports clashes between them. The settings
 * are slope bounds as fractions, minimum and optimum depths, an end depth with its distance, and a
 * maximum slope-change rate. Validate only adds ConstraintClashException entries to a list and
 * never throws.
 */
using System.Collections.Generic;
using static NGettext.Wpf.Translation;

namespace OptimisationHelpers;

public class DrainOptimizerLimits
{
    /// <summary>
    /// Defaults of 0 and 0.01 mean both slope bounds apply unless set to null.
    /// </summary>
    public double? MinSlopeFraction { get; set; } = 0.0;
    public double? MaxSlopeFraction { get; set; } = 0.01;

    public DrainOptimizerLimits() { }
    public double? MinDepthM { get; set; }
    public double OptimumDepthM { get; set; }
    public double? EndAtDepthM { get; set; }
    public double DistanceToEndDepthM { get; set; }
    public double? MaxSlopeChangeRate { get; set; }

    public bool HasASlopeLimit => MinSlopeFraction != null || MaxSlopeFraction != null;
    public bool HasBothSlopeLimits => MinSlopeFraction != null && MaxSlopeFraction != null;
    public double? MinSlopePerCent { get => MinSlopeFraction * 100; set => MinSlopeFraction = value * 0.01; }
    public double? MaxSlopePerCent { get => MaxSlopeFraction * 100; set => MaxSlopeFraction = value * 0.01; }
    /// <summary>
    /// Per-cent-per-metre form of MaxSlopeChangeRate: setting 0.5 stores 0.005; null stays null.
    /// </summary>
    public double? MaxSlopeChangePercentPerMeter { get => MaxSlopeChangeRate * 100; set => MaxSlopeChangeRate = value * 0.01; }

    public List<ConstraintClashException> Validate()
    {
        var result = new List<ConstraintClashException>();
        // Skipped when MinDepthM is null; the negated test also reports a NaN.
        if (MinDepthM != null && !(MinDepthM.Value <= OptimumDepthM))
            result.Add(new ConstraintClashException(
                    _("The optimum depth must not be above minimum depth."), 
                    ConstraintType.MinimumDepth | ConstraintType.OptimumDepth)
            );
        // Skipped unless both slope bounds are set.
        if (HasBothSlopeLimits && MinSlopeFraction > MaxSlopeFraction)
            result.Add(new ConstraintClashException(
                _("The minimum slope must not be above the maximum slope."),
                ConstraintType.DirSlopeUB | ConstraintType.DirSlopeLB)
            );
        return result;
    }
}
