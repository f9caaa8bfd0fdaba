using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Surfaces
{
    /// <summary>
    /// The SelectionCollapseToField action.
    /// </summary>
    public class SelectionCollapseToField : SelectAction
    {
        /// <summary>
        /// Names match, in order and count, the values passed to FormatScript in the constructor.
        /// </summary>
        private static string[] ARGUMENT_NAMES = {
            "layersCollection"
        };

        /// <summary>
        /// Constructs a 'SelectionCollapseToField' action.
        /// </summary>
        /// <param name="layersCollection">The data to process.</param>
        public SelectionCollapseToField(LayerVariablesCollection layersCollection) : base(layersCollection)
        {
            // The script is built once here from the constructor arguments.
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection });
        }

        /// <summary>
        /// Executes the 'SelectionCollapseToField' action.
        /// </summary>
        /// <returns>True if the action could execute; false otherwise.</returns>
        public override bool Execute()
        {
            // State is saved before the selections collapse, so it holds the selection to restore.
            SaveState();
            ctrlGradeDesign.Instance.CtrlRegionSelectButtons.CollapseSelectionsToFields(_layersCollection);
            // Always true; this action never reports failure.
            return true;
        }
    }
}
