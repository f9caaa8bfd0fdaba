using CommonLib.HelperCode;
using ControlLayerManagement.Models;

namespace ControlGradeDesign
{
    /// <summary>
    /// A layer in the export list of WindowExportControlFile. IsDrain sends a linework layer's
    /// paths to the control file's drain lines instead of its ordinary lines.
    /// </summary>
    public class Wrapper : NotifyPropertyChanged
    {
        private bool _isDrain;

        public Wrapper(LayerVariables item)
        {
            Item = item;
        }

        public LayerVariables Item { get; }

        public bool IsDrain
        {
            get => _isDrain;
            set => setValue(ref _isDrain, value);
        }
    }
}
