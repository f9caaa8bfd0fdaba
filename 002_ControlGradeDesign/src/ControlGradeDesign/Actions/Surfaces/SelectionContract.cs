using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Surfaces
{
    /// <summary>
    /// The SelectionContract action.
    /// </summary>
    public class SelectionContract : SelectAction
    {
        /// <summary>
        /// Order and count must match the values handed to FormatScript below.
        /// </summary>
        private static string[] ARGUMENT_NAMES = {
            "layersCollection", "amount"
        };

        /// <summary>
        /// Constructs a 'SelectionContract' action.
        /// </summary>
        /// <param name="layersCollection">The data to process.</param>
        /// <param name="amount">The amount to process.</param>
        public SelectionContract(LayerVariablesCollection layersCollection, int amount) : base(layersCollection)
        {
            _amount = amount;
            // The amount is recorded in the script as given, with no range check here.
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, amount });
        }

        /// <summary>
        /// Executes the 'SelectionContract' action.
        /// </summary>
        /// <returns>True if the action could execute; false otherwise.</returns>
        public override bool Execute()
        {
            // Saved before contracting, so the stored state is the selection beforehand.
            SaveState();
            ctrlGradeDesign.Instance.CtrlRegionSelectButtons.ContractSelections(_layersCollection, _amount);
            // Returns true unconditionally.
            return true;
        }

        /// <summary>
        /// The amount.
        /// </summary>
        protected int _amount;
    }
}
