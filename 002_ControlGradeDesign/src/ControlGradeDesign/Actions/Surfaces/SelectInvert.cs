using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Surfaces
{
    /// <summary>
    /// The SelectInvert action.
    /// </summary>
    public class SelectInvert : SelectAction
    {
        /// <summary>
        /// One name, matching the single value given to FormatScript.
        /// </summary>
        private static string[] ARGUMENT_NAMES = {
            "layersCollection"
        };

        /// <summary>
        /// Constructs a 'SelectInvert' action.
        /// </summary>
        /// <param name="layersCollection">The data to process.</param>
        public SelectInvert(LayerVariablesCollection layersCollection) : base(layersCollection)
        {
            // The script holds only the layer collection; there are no other arguments.
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection });
        }

        /// <summary>
        /// Executes the 'SelectInvert' action.
        /// </summary>
        /// <returns>True if the action could execute; false otherwise.</returns>
        public override bool Execute()
        {
            // Saved first, so the state holds the selection before inverting.
            SaveState();
            ctrlGradeDesign.Instance.CtrlRegionSelectButtons.InvertSelections(_layersCollection);
            // Always true, even if nothing is selected.
            return true;
        }
    }
}
