// Stand-in for GongSolutions.Wpf.DragDrop.IDropInfo (gong-wpf-dragdrop, not served): what is being dropped
// and the drop target's answer.
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDropInfo
    {
        /// <summary>
        /// The dragged data: the object handed to the drag, or the data object of a drag from outside.
        /// </summary>
        object Data { get; }

        /// <summary>
        /// The effects the target allows; None refuses the drop.
        /// </summary>
        DragDropEffects Effects { get; set; }

        /// <summary>
        /// Set by the target to let the drag event go on to the elements around it.
        /// </summary>
        bool NotHandled { get; set; }
    }
}
