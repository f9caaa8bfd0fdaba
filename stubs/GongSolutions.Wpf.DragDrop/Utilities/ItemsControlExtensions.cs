// Stand-in for GongSolutions.Wpf.DragDrop.Utilities.ItemsControlExtensions (gong-wpf-dragdrop, not served):
// reads and sets whether an item of a list is selected.
using System.Collections;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace GongSolutions.Wpf.DragDrop.Utilities
{
    public static class ItemsControlExtensions
    {
        public static bool GetItemSelected(this ItemsControl itemsControl, object item)
        {
            if (itemsControl is ListBox listBox && listBox.SelectionMode != SelectionMode.Single)
                return listBox.SelectedItems.Contains(item);
            if (itemsControl is MultiSelector multiSelector)
                return multiSelector.SelectedItems.Contains(item);
            if (itemsControl is Selector selector)
                return Equals(selector.SelectedItem, item);
            // A TreeView is not a Selector, so this stub reports its items as unselected and never
            // selects them, while gong-wpf-dragdrop's version handles TreeView items.
            return false;
        }

        public static void SetItemSelected(this ItemsControl itemsControl, object item, bool itemSelected)
        {
            IList selectedItems = null;
            if (itemsControl is ListBox listBox && listBox.SelectionMode != SelectionMode.Single)
                selectedItems = listBox.SelectedItems;
            else if (itemsControl is MultiSelector multiSelector)
                selectedItems = multiSelector.SelectedItems;

            if (selectedItems != null)
            {
                if (itemSelected && !selectedItems.Contains(item))
                    selectedItems.Add(item);
                else if (!itemSelected)
                    selectedItems.Remove(item);
                return;
            }

            if (itemsControl is Selector selector)
            {
                if (itemSelected)
                    selector.SelectedItem = item;
                else if (Equals(selector.SelectedItem, item))
                    selector.SelectedItem = null;
            }
        }
    }
}
