namespace OptimisationHelpers;

/// <summary>
/// Limits on the design of a field for the omni fit. Slopes are in percent, positive where the
/// design falls: the directional slope along the field's columns (its X, the slope direction),
/// the cross slope along its rows. Cut and fill are depths per cell and heights are elevations,
/// all in metres. A null limit does not apply.
/// </summary>
public class RegionLimits
{
    public RegionLimits(double XDistance, double YDistance, bool BustGilgais,
        double? CrossSlopeLowerPerCent, double? CrossSlopeUpperPerCent,
        double? DirectionalSlopeLowerPerCent, double? DirectionalSlopeUpperPerCent,
        double? MaxCutVolume, double? MaxFillVolume, double? MinHeight, double? MaxHeight)
    {
        this.XDistance = XDistance;
        this.YDistance = YDistance;
        this.BustGilgais = BustGilgais;
        this.CrossSlopeLowerPerCent = CrossSlopeLowerPerCent;
        this.CrossSlopeUpperPerCent = CrossSlopeUpperPerCent;
        this.DirectionalSlopeLowerPerCent = DirectionalSlopeLowerPerCent;
        this.DirectionalSlopeUpperPerCent = DirectionalSlopeUpperPerCent;
        this.MaxCutVolume = MaxCutVolume;
        this.MaxFillVolume = MaxFillVolume;
        this.MinHeight = MinHeight;
        this.MaxHeight = MaxHeight;
    }

    /// <summary>Distance between cell centres along the columns (X), in metres.</summary>
    public double XDistance { get; }

    /// <summary>Distance between cell centres along the rows (Y), in metres.</summary>
    public double YDistance { get; }

    /// <summary>
    /// Every cell must drain: it is kept above the neighbour its water flows to.
    /// </summary>
    public bool BustGilgais { get; }

    public double? CrossSlopeLowerPerCent { get; }

    public double? CrossSlopeUpperPerCent { get; }

    public double? DirectionalSlopeLowerPerCent { get; }

    public double? DirectionalSlopeUpperPerCent { get; }

    /// <summary>Deepest cut at any cell, in metres.</summary>
    public double? MaxCutVolume { get; }

    /// <summary>Deepest fill at any cell, in metres.</summary>
    public double? MaxFillVolume { get; }

    public double? MinHeight { get; }

    public double? MaxHeight { get; }
}
