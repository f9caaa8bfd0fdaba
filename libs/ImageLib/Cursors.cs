/*
 * Maps a cursor resource name to a stock WPF cursor by comparing strings. Each Resources property
 * returns its own name, so the nameof case labels and the values callers pass in are the same
 * strings. Renaming a property changes both together. Plus and Minus variants share their base
 * tool's cursor. Most tool names fall into the crosshair group.
 */
using System.Windows.Input;
using WpfCursors = System.Windows.Input.Cursors;

namespace ImageLib
{
    /// <summary>
    /// The map's cursors, each shown as the nearest standard WPF cursor.
    /// </summary>
    public static class Cursors
    {
        /// <summary>
        /// The cursor for one of the Properties.Resources cursor names; an unknown name gives the
        /// arrow.
        /// </summary>
        public static Cursor GetCursor(string resource)
        {
            // A switch on a string is ordinal and case-sensitive. A null or differently cased name
            // matches no case and gets the arrow.
            switch (resource)
            {
                case nameof(Properties.Resources.CursorHandOpen):
                    return WpfCursors.Hand;
                case nameof(Properties.Resources.DragObject):
                    return WpfCursors.SizeAll;
                case nameof(Properties.Resources.CursorDragFreehand):
                case nameof(Properties.Resources.CursorDragFreehandPlus):
                case nameof(Properties.Resources.CursorDragFreehandMinus):
                case nameof(Properties.Resources.CursorPaintBrush):
                    // All freehand drags and the paint brush share the pen cursor.
                    return WpfCursors.Pen;
                case nameof(Properties.Resources.CursorNoCross):
                    return WpfCursors.No;
                case nameof(Properties.Resources.CursorMagnify):
                case nameof(Properties.Resources.CursorDragBox):
                case nameof(Properties.Resources.CursorDragBoxPlus):
                case nameof(Properties.Resources.CursorDragBoxMinus):
                case nameof(Properties.Resources.CursorDragCircle):
                case nameof(Properties.Resources.CursorDragCirclePlus):
                case nameof(Properties.Resources.CursorDragCircleMinus):
                case nameof(Properties.Resources.CursorDragPt2Pt):
                case nameof(Properties.Resources.CursorDragPt2PtPlus):
                case nameof(Properties.Resources.CursorDragPt2PtMinus):
                case nameof(Properties.Resources.CursorWand):
                case nameof(Properties.Resources.CursorWandPlus):
                case nameof(Properties.Resources.CursorWandMinus):
                case nameof(Properties.Resources.CursorEyeDropper):
                case nameof(Properties.Resources.CursorPaintBucket):
                case nameof(Properties.Resources.CursorRuler):
                case nameof(Properties.Resources.CursorSlopeCross):
                case nameof(Properties.Resources.CursorSlopeCrossPlus):
                case nameof(Properties.Resources.CursorSlopeCrossMinus):
                case nameof(Properties.Resources.CursorCrossA):
                case nameof(Properties.Resources.CursorCrossR):
                    // The box, circle, point-to-point, wand, slope and measuring names all end up
                    // as the same crosshair.
                    return WpfCursors.Cross;
                // Every name in Resources has a case above, so only other strings reach the arrow.
                default:
                    return WpfCursors.Arrow;
            }
        }
    }
}
