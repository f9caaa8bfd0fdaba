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
