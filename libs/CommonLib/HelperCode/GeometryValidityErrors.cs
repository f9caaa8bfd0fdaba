using System.ComponentModel;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// The result of checking a boundary's or region's polygons. None (also named Valid, NoErrors and
    /// VALID) means the geometry is valid.
    /// </summary>
    public enum GeometryValidityErrors
    {
        [Description("No errors")]
        None = 0,
        Valid = None,
        NoErrors = None,
        VALID = None,

        [Description("A polygon has too few vertices")]
        MISSING_VERTICES,

        [Description("Two polygons cross each other")]
        POLYGON_CROSSING,

        [Description("A polygon crosses itself")]
        SELF_CROSSING,

        [Description("A polygon lies inside another one")]
        SURROUNDED_POLYGON,

        [Description("A polygon does not run clockwise")]
        NON_CLOCKWISE,

        [Description("A polygon has invalid coordinates")]
        INVALID_VALUES,

        [Description("The boundary intersects another boundary")]
        BoundaryIntersectsBoundary,

        [Description("The boundary intersects itself")]
        BoundaryIntersectsItself,

        [Description("The boundary contains invalid points")]
        BoundaryContainsInvalidPoints,

        [Description("The boundary is inside another one")]
        BoundaryIsInsideAnotherOne,

        [Description("The boundary does not run counter-clockwise")]
        BoundaryIsNotCounterClockwise,
    }
}
