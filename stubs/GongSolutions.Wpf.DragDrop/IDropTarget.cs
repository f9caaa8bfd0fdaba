// Stand-in for GongSolutions.Wpf.DragDrop.IDropTarget (gong-wpf-dragdrop, not served): a view model or
// control that decides whether dragged data may be dropped on it, and takes it.
namespace GongSolutions.Wpf.DragDrop
{
    public interface IDropTarget
    {
        /// <summary>
        /// Called while data is dragged over the target; sets dropInfo.Effects to accept it.
        /// </summary>
        void DragOver(IDropInfo dropInfo);

        /// <summary>
        /// Called when the data is dropped on the target.
        /// </summary>
        void Drop(IDropInfo dropInfo);
    }
}
