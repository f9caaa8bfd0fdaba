using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Surfaces
{
    /// <summary>
    /// The SelectNone action.
    /// </summary>
    public class SelectNone : SelectAction
    {
        /// <summary>
        /// Single name for the single script argument.
        /// </summary>
        private static string[] ARGUMENT_NAMES = {
            "layersCollection"
        };

        /// <summary>
        /// Constructs a 'SelectNone' action.
        /// </summary>
        /// <param name="layersCollection">The data to process.</param>
        public SelectNone(LayerVariablesCollection layersCollection) : base(layersCollection)
        {
            // The script records only the layer collection.
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection });
        }

        /// <summary>
        /// Executes the 'SelectNone' action.
        /// </summary>
        /// <returns>True if the action could execute; false otherwise.</returns>
        public override bool Execute()
        {
            // State taken before clearing, so the cleared selection can be restored.
            SaveState();
            ctrlGradeDesign.Instance.CtrlRegionSelectButtons.SelectNone(_layersCollection);
            // Unconditionally true.
            return true;
        }
    }
}
