// Stand-in for GongSolutions.Wpf.DragDrop.DropInfo (gong-wpf-dragdrop, not served): the IDropInfo made from a
// WPF drag event.
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    public class DropInfo : IDropInfo
    {
        public DropInfo(DragEventArgs e)
        {
            Data = GetData(e.Data);
        }

        public object Data { get; }

        public DragDropEffects Effects { get; set; } = DragDropEffects.None;

        public bool NotHandled { get; set; }

        /// <summary>
        /// A drag with a single format hands that format's data; anything else hands the data object itself.
        /// </summary>
        private static object GetData(IDataObject dataObject)
        {
            if (dataObject == null)
                return null;
            var formats = dataObject.GetFormats();
            if (formats != null && formats.Length == 1)
                return dataObject.GetData(formats[0]);
            return dataObject;
        }
    }
}
