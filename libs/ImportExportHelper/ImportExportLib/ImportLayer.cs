using System.Windows;
using CommonLib.HelperCode;

namespace ImportExportLib
{
    /// <summary>
    /// One layer found by an import, offered to the user before it is added to the project.
    /// </summary>
    public abstract class ImportLayer : NotifyPropertyChanged
    {
        private string _name;

        public string Name
        {
            get => _name;
            set => setValue(ref _name, value);
        }

        /// <summary>
        /// The area the layer covers, in UTM metres.
        /// </summary>
        public abstract Rect Extent { get; }

        /// <summary>
        /// The heading the confirmation list groups the layer under.
        /// </summary>
        public abstract string LayerTypeDescription { get; }
    }
}
