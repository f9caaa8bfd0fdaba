using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Surfaces
{
    /// <summary>
    /// The SelectionExpand action.
    /// </summary>
    public class SelectionExpand : SelectAction
    {
        /// <summary>
        /// Kept parallel to the argument array passed to FormatScript.
        /// </summary>
        private static string[] ARGUMENT_NAMES = {
            "layersCollection", "amount"
        };

        /// <summary>
        /// Constructs a 'SelectionExpand' action.
        /// </summary>
        /// <param name="layersCollection">The data to process.</param>
        /// <param name="amount">The amount to process.</param>
        public SelectionExpand(LayerVariablesCollection layersCollection, int amount) : base(layersCollection)
        {
            _amount = amount;
            // The script records the amount exactly as passed; no bounds are applied here.
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, amount });
        }

        /// <summary>
        /// Executes the 'SelectionExpand' action.
        /// </summary>
        /// <returns>True if the action could execute; false otherwise.</returns>
        public override bool Execute()
        {
            // State is captured before expanding so it reflects the earlier selection.
            SaveState();
            ctrlGradeDesign.Instance.CtrlRegionSelectButtons.ExpandSelections(_layersCollection, _amount);
            // Never returns false.
            return true;
        }

        /// <summary>
        /// The amount.
        /// </summary>
        protected int _amount;
    }
}
