using System.Windows;
using System.Windows.Controls;

namespace CtrlGradeDesign.Windows.Import.ImportSubcontrols
{
    public class ImportOptions : DataTemplateSelector
    {
        public static ImportOptions TemplateSelector = new ImportOptions();

        /// <summary>
        /// Tries a template keyed by the item's exact type first, then the shared reprojection
        /// template, and otherwise an empty template so no options are shown.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item == null)
            {
                return null;
            }

            // The container must be a FrameworkElement, or this cast throws.
            var cont = (FrameworkElement)container;

            // puts a datatemplate key of the same type as item,
            // must match up with TEMPLATE KEYS set up in the window
            var key = new DataTemplateKey(item.GetType());
            DataTemplate dt = (DataTemplate)cont.TryFindResource(key);
            if (dt == null && item is ImportExportLib.IImportWithReprojection)
            {
                dt = (DataTemplate)cont.TryFindResource("IImportWithReprojection");
            }
            return dt ?? new DataTemplate();
        }
    }
}
