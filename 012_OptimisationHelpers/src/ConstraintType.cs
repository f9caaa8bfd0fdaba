using System;
using System.ComponentModel;

namespace OptimisationHelpers;

/// <summary>
/// The constraints a clash involves; a clash between two constraints names both.
/// </summary>
[Flags]
public enum ConstraintType
{
    [Description("maximum directional slope")]
    DirSlopeUB = 1,
    [Description("minimum directional slope")]
    DirSlopeLB = 2,
    [Description("cut/fill ratio")]
    CutFillRatio = 4,
    [Description("drain start bounds")]
    DrainStartB = 8,
    [Description("drain end bounds")]
    DrainEndB = 16,
    [Description("minimum depth")]
    MinimumDepth = 32,
    [Description("optimum depth")]
    OptimumDepth = 64,
}
