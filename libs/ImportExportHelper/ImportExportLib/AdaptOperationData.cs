using CommonLib.HelperCode;

namespace ImportExportLib
{
    /// <summary>
    /// A logged field operation found in an ISOXML task data set: the task and its time log.
    /// </summary>
    public class AdaptOperationData : NotifyPropertyChanged
    {
        private bool _isSelected = true;

        public string TaskName { get; set; }

        /// <summary>
        /// The time log's name, e.g. "TLG00001"; its files are that name with .XML and .BIN.
        /// </summary>
        public string TimeLogName { get; set; }

        public string Name => string.IsNullOrWhiteSpace(TaskName) ? TimeLogName : TaskName + " (" + TimeLogName + ")";

        /// <summary>
        /// Whether its logged positions are imported.
        /// </summary>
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
