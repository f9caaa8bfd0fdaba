namespace Shapes
{
    /// <summary>
    /// The symbol a ShapePoint draws. The OT types and the semicircles are drawn as strokes.
    /// </summary>
    public enum PointTypes
    {
        Plus,
        Circle,
        Square,
        Rectangle,
        Diamond,
        UpTriangle,
        DownTriangle,
        LeftTriangle,
        RightTriangle,
        DownRightTriangle,
        Star,
        PlusOT,
        MinusOT,
        SemiCircle,
        SemiCircle_Vertical,
    }
}
