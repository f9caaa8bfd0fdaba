using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Surfaces
{
    /// <summary>
    /// The SelectFieldEdge action.
    /// </summary>
    public class SelectFieldEdge : SelectAction
    {
        /// <summary>
        /// Names pair by position with layersCollection and buffer in FormatScript.
        /// </summary>
        private static string[] ARGUMENT_NAMES = {
            "layersCollection", "buffer"
        };

        /// <summary>
        /// Constructs a 'SelectFieldEdge' action.
        /// </summary>
        /// <param name="layersCollection">The data to process.</param>
        /// <param name="buffer">The buffer to process.</param>
        public SelectFieldEdge(LayerVariablesCollection layersCollection, int buffer) : base(layersCollection)
        {
            _buffer = buffer;
            // The buffer goes into the script unchanged; no range is enforced here.
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, buffer });
        }

        /// <summary>
        /// Executes the 'SelectFieldEdge' action.
        /// </summary>
        /// <returns>True if the action could execute; false otherwise.</returns>
        public override bool Execute()
        {
            // Captures the selection before the edge buffers are selected.
            SaveState();
            ctrlGradeDesign.Instance.CtrlRegionSelectButtons.SelectLayerEdgeBuffers(_layersCollection, _buffer);
            // Execute always reports success.
            return true;
        }

        /// <summary>
        /// The buffer.
        /// </summary>
        protected int _buffer;
    }
}
