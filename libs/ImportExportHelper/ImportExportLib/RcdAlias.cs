using CommonLib.HelperCode;

namespace ImportExportLib
{
    /// <summary>
    /// One log or flag stream of a display card, by its alias, that the user can choose to import.
    /// </summary>
    public class RcdAlias : NotifyPropertyChanged
    {
        private bool _isSelected;

        public RcdAlias(string name, bool isFlags, bool isEmpty)
        {
            Name = name;
            IsFlags = isFlags;
            IsEmpty = isEmpty;
            _isSelected = !isEmpty;
        }

        public string Name { get; }

        /// <summary>
        /// A stream of flags rather than of logged positions.
        /// </summary>
        public bool IsFlags { get; }

        /// <summary>
        /// The stream holds nothing to import.
        /// </summary>
        public bool IsEmpty { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set => setValue(ref _isSelected, value);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
