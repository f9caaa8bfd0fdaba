namespace OptimisationHelpers;

/// <summary>
/// What a solver variable of a pixel stands for: its cut, its fill, or one of its four sides.
/// </summary>
public enum OmniVarType
{
    Cut,
    Fill,
    Left,
    Top,
    Right,
    Bottom,
}
