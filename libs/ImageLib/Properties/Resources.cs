/*
 * Provides 28 cursor resource names as plain strings, with no images loaded. Each
 * expression-bodied property returns nameof itself, so Resources.CursorWand is "CursorWand". The
 * values are compile-time constants and hold no state. Each one is matched by a case label in
 * Cursors.GetCursor, which gives the actual cursor.
 */
namespace ImageLib.Properties
{
    /// <summary>
    /// The map's cursor resources. No cursor images are held: each resource is its own name,
    /// which Cursors.GetCursor turns into a standard WPF cursor.
    /// </summary>
    public static class Resources
    {
        public static string CursorCrossA => nameof(CursorCrossA);
        public static string CursorCrossR => nameof(CursorCrossR);
        /// <summary>
        /// DragBox, DragBoxMinus and DragBoxPlus are distinct strings but all map to the crosshair.
        /// </summary>
        public static string CursorDragBox => nameof(CursorDragBox);
        public static string CursorDragBoxMinus => nameof(CursorDragBoxMinus);
        public static string CursorDragBoxPlus => nameof(CursorDragBoxPlus);
        public static string CursorDragCircle => nameof(CursorDragCircle);
        public static string CursorDragCircleMinus => nameof(CursorDragCircleMinus);
        public static string CursorDragCirclePlus => nameof(CursorDragCirclePlus);
        public static string CursorDragFreehand => nameof(CursorDragFreehand);
        public static string CursorDragFreehandMinus => nameof(CursorDragFreehandMinus);
        public static string CursorDragFreehandPlus => nameof(CursorDragFreehandPlus);
        public static string CursorDragPt2Pt => nameof(CursorDragPt2Pt);
        public static string CursorDragPt2PtMinus => nameof(CursorDragPt2PtMinus);
        public static string CursorDragPt2PtPlus => nameof(CursorDragPt2PtPlus);
        public static string CursorEyeDropper => nameof(CursorEyeDropper);
        /// <summary>
        /// This name is the only one that maps to the hand cursor.
        /// </summary>
        public static string CursorHandOpen => nameof(CursorHandOpen);
        public static string CursorMagnify => nameof(CursorMagnify);
        public static string CursorNoCross => nameof(CursorNoCross);
        public static string CursorPaintBrush => nameof(CursorPaintBrush);
        public static string CursorPaintBucket => nameof(CursorPaintBucket);
        public static string CursorRuler => nameof(CursorRuler);
        public static string CursorSlopeCross => nameof(CursorSlopeCross);
        public static string CursorSlopeCrossMinus => nameof(CursorSlopeCrossMinus);
        public static string CursorSlopeCrossPlus => nameof(CursorSlopeCrossPlus);
        public static string CursorWand => nameof(CursorWand);
        public static string CursorWandMinus => nameof(CursorWandMinus);
        public static string CursorWandPlus => nameof(CursorWandPlus);
        /// <summary>
        /// This name has no Cursor prefix. GetCursor turns it into the size-all cursor.
        /// </summary>
        public static string DragObject => nameof(DragObject);
    }
}
