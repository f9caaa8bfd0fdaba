// Stand-in for GongSolutions.Wpf.DragDrop.DragDrop (gong-wpf-dragdrop, not served): the attached properties
// that make an element a drop target, over WPF's own drag and drop events.
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    public static class DragDrop
    {
        public static readonly DependencyProperty IsDropTargetProperty =
            DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDrop), new UIPropertyMetadata(false, onIsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty =
            DependencyProperty.RegisterAttached("DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static bool GetIsDropTarget(UIElement target) => (bool)target.GetValue(IsDropTargetProperty);

        public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);

        public static IDropTarget GetDropHandler(UIElement target) => (IDropTarget)target.GetValue(DropHandlerProperty);

        public static void SetDropHandler(UIElement target, IDropTarget value) => target.SetValue(DropHandlerProperty, value);

        private static void onIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is UIElement element))
                return;

            element.DragEnter -= onDragOver;
            element.DragOver -= onDragOver;
            element.Drop -= onDrop;
            if ((bool)e.NewValue)
            {
                element.AllowDrop = true;
                element.DragEnter += onDragOver;
                element.DragOver += onDragOver;
                element.Drop += onDrop;
            }
            else
            {
                element.ClearValue(UIElement.AllowDropProperty);
            }
        }

        private static void onDragOver(object sender, DragEventArgs e)
        {
            var handler = GetDropHandler((UIElement)sender);
            // With no DropHandler set, this stub leaves the drag event to WPF, while
            // gong-wpf-dragdrop falls back to its default drop handler.
            if (handler == null)
                return;

            var dropInfo = new DropInfo(e);
            handler.DragOver(dropInfo);
            e.Effects = dropInfo.Effects;
            e.Handled = !dropInfo.NotHandled;
        }

        private static void onDrop(object sender, DragEventArgs e)
        {
            var handler = GetDropHandler((UIElement)sender);
            // As while dragging, a missing handler means the drop is left to WPF here rather than
            // to a default handler.
            if (handler == null)
                return;

            var dropInfo = new DropInfo(e);
            handler.DragOver(dropInfo);
            if (dropInfo.Effects == DragDropEffects.None)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = !dropInfo.NotHandled;
                return;
            }
            handler.Drop(dropInfo);
            e.Effects = dropInfo.Effects;
            e.Handled = !dropInfo.NotHandled;
        }
    }
}
