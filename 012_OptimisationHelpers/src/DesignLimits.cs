using System.Collections.Generic;
using System.Linq;
using static NGettext.Wpf.Translation;

namespace OptimisationHelpers;

/// <summary>
/// The limits of an omni-fit design over a whole field, with the limits of its regions. Volumes
/// are in cubic metres; the slope rates in percent per metre along the slope direction.
/// </summary>
public class DesignLimits
{
    public DesignLimits(double XDistance, double YDistance, double VolumeChangeAcceptableScalar,
        double? MaxFillVolumeTotal, double? MaxCutVolumeTotal,
        double? MaxRateOfChangeInSlopePercent, double? MaxRateOfChangeInSlopePercentTarget,
        Field ExistingField, double EstimatedRequiredFillTotal, double EstimatedRequiredCutTotal)
    {
        this.XDistance = XDistance;
        this.YDistance = YDistance;
        this.VolumeChangeAcceptableScalar = VolumeChangeAcceptableScalar;
        this.MaxFillVolumeTotal = MaxFillVolumeTotal;
        this.MaxCutVolumeTotal = MaxCutVolumeTotal;
        this.MaxRateOfChangeInSlopePercent = MaxRateOfChangeInSlopePercent;
        this.MaxRateOfChangeInSlopePercentTarget = MaxRateOfChangeInSlopePercentTarget;
        this.ExistingField = ExistingField;
        this.EstimatedRequiredFillTotal = EstimatedRequiredFillTotal;
        this.EstimatedRequiredCutTotal = EstimatedRequiredCutTotal;
    }

    public double XDistance { get; }

    public double YDistance { get; }

    /// <summary>
    /// The compaction (cut/fill) ratio: the cut needed for each cubic metre of fill.
    /// </summary>
    public double VolumeChangeAcceptableScalar { get; }

    public double? MaxFillVolumeTotal { get; }

    public double? MaxCutVolumeTotal { get; }

    /// <summary>
    /// The most the directional slope may change from one cell to the next, per metre.
    /// </summary>
    public double? MaxRateOfChangeInSlopePercent { get; }

    /// <summary>
    /// The change the design should keep under where it can; going past it (up to the maximum)
    /// costs as much as moving earth.
    /// </summary>
    public double? MaxRateOfChangeInSlopePercentTarget { get; }

    /// <summary>
    /// A design already made for part of the field: its cells are held at its heights.
    /// </summary>
    public Field ExistingField { get; }

    /// <summary>
    /// Volume brought in (filled beyond what the cut gives).
    /// </summary>
    public double EstimatedRequiredFillTotal { get; }

    /// <summary>
    /// Volume taken away (cut beyond what the fill takes).
    /// </summary>
    public double EstimatedRequiredCutTotal { get; }

    public List<RegionLimits> RegionLims { get; } = new List<RegionLimits>();

    public double ImportFillM => EstimatedRequiredFillTotal;

    public double ExportCutM => EstimatedRequiredCutTotal;

    public bool AnyBusting => RegionLims.Any(region => region.BustGilgais);

    /// <summary>
    /// Drainage is forced (every cell kept above its downstream neighbour) when a region busts
    /// gilgais.
    /// </summary>
    public bool ShouldForceDrainage => AnyBusting;

    /// <summary>
    /// Limits that contradict each other: the slope ranges as clashes, the rest as a model that
    /// cannot be set up.
    /// </summary>
    public List<ConstraintClashException> Validate()
    {
        if (!(XDistance > 0) || !(YDistance > 0))
            throw new InvalidModelException(_("The cell size of the design must be above zero."));
        var result = new List<ConstraintClashException>();
        if (!(VolumeChangeAcceptableScalar > 0))
            result.Add(new ConstraintClashException(_("Cut/Fill Ratio must be more than zero"), ConstraintType.CutFillRatio));
        foreach (var region in RegionLims)
        {
            if (region.DirectionalSlopeLowerPerCent > region.DirectionalSlopeUpperPerCent)
                result.Add(new ConstraintClashException(_("The minimum slope must not be above the maximum slope."), ConstraintType.DirSlopeUB | ConstraintType.DirSlopeLB));
            if (region.CrossSlopeLowerPerCent > region.CrossSlopeUpperPerCent)
                throw new InvalidModelException(_("The minimum cross slope must not be above the maximum cross slope."));
            if (region.MinHeight > region.MaxHeight)
                throw new InvalidModelException(_("The minimum height must not be above the maximum height."));
        }
        return result;
    }
}
