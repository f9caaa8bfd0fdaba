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
