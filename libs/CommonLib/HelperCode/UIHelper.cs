using System.Windows;
using System.Windows.Media;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Element tree helpers.
    /// </summary>
    public static class UIHelper
    {
        /// <summary>
        /// Redraws the element now: its layout and rendering are invalidated and the dispatcher
        /// runs everything queued down to render priority.
        /// </summary>
        public static void Refresh(this UIElement element)
        {
            if (element == null)
                return;
            element.InvalidateMeasure();
            element.InvalidateVisual();
            element.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new System.Action(() => { }));
        }

        /// <summary>
        /// Opens the element's tool tip at once and closes it after the given time; nothing happens
        /// when sender is not an element with a tool tip.
        /// </summary>
        public static void ShowToolTip(object sender, int shownMilliseconds = 5000)
        {
            if (!(sender is FrameworkElement element) || element.ToolTip == null)
                return;

            var toolTip = element.ToolTip as System.Windows.Controls.ToolTip;
            if (toolTip == null)
            {
                toolTip = new System.Windows.Controls.ToolTip { Content = element.ToolTip };
                element.ToolTip = toolTip;
            }
            toolTip.PlacementTarget = element;
            toolTip.IsOpen = true;

            var timer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(shownMilliseconds) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                toolTip.IsOpen = false;
            };
            timer.Start();
        }

        /// <summary>
        /// The nearest element of type T above child, following the logical tree (and the visual tree
        /// where an element has no logical parent, as inside templates); null when there is none.
        /// </summary>
        public static T GetLogicalParent<T>(this DependencyObject child) where T : DependencyObject
        {
            var current = child;
            while (current != null)
            {
                var parent = LogicalTreeHelper.GetParent(current);
                if (parent == null && (current is Visual || current is System.Windows.Media.Media3D.Visual3D))
                    parent = VisualTreeHelper.GetParent(current);

                if (parent is T found)
                    return found;
                current = parent;
            }

            return null;
        }

        /// <summary>
        /// The nearest element of type T above child, as FindAncestor finds it; null when there is
        /// none.
        /// </summary>
        public static T TryFindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            return FindAncestor<T>(child);
        }

        /// <summary>
        /// Every element of type T below parent in the visual tree, nearest first.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<T> FindVisualChildren<T>(this DependencyObject parent) where T : DependencyObject
        {
            var queue = new System.Collections.Generic.Queue<DependencyObject>();
            if (parent != null)
                queue.Enqueue(parent);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                int count = current is Visual || current is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetChildrenCount(current) : 0;
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(current, i);
                    if (child is T found)
                        yield return found;
                    queue.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// The first element of type T below parent in the visual tree (nearest first), with the
        /// given name when one is given; null when there is none.
        /// </summary>
        public static T FindChild<T>(this DependencyObject parent, string childName = null) where T : DependencyObject
        {
            foreach (var child in parent.FindVisualChildren<T>())
            {
                if (string.IsNullOrEmpty(childName) || (child is FrameworkElement element && element.Name == childName))
                    return child;
            }
            return null;
        }

        /// <summary>
        /// The nearest element of type T above child in the visual tree (the logical tree where an
        /// element has no visual parent); null when there is none.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject child) where T : DependencyObject
        {
            var current = child;
            while (current != null)
            {
                DependencyObject parent = null;
                if (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                    parent = VisualTreeHelper.GetParent(current);
                if (parent == null)
                    parent = LogicalTreeHelper.GetParent(current);

                if (parent is T found)
                    return found;
                current = parent;
            }

            return null;
        }
    }
}
