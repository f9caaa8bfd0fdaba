using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Surfaces
{
    /// <summary>
    /// The SelectAll action.
    /// </summary>
    public class SelectAll : SelectAction
    {
        /// <summary>
        /// Order must stay layersCollection then includeBackground to match FormatScript.
        /// </summary>
        private static string[] ARGUMENT_NAMES = {
            "layersCollection", "includeBackground"
        };

        /// <summary>
        /// Constructs a 'SelectAll' action.
        /// </summary>
        /// <param name="layersCollection">The data to process.</param>
        /// <param name="includeBackground">The include background flag.</param>
        public SelectAll(LayerVariablesCollection layersCollection, bool includeBackground) : base(layersCollection)
        {
            _includeBackground = includeBackground;
            // The flag is captured in the script so a replay takes the same branch.
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, includeBackground });
        }

        /// <summary>
        /// Executes the 'SelectAll' action.
        /// </summary>
        /// <returns>True if the action could execute; false otherwise.</returns>
        public override bool Execute()
        {
            // Saved before either branch runs, so both branches restore to the same earlier
            // selection.
            SaveState();
            var instance = ctrlGradeDesign.Instance;
            var buttons = instance.CtrlRegionSelectButtons;
            // Background is included only when the flag is set; otherwise SelectAll leaves it out.
            if (_includeBackground)
            {
                buttons.SelectAllIncludingBackground(_layersCollection);
            }
            else
            {
                buttons.SelectAll(_layersCollection);
            }
            // Returns true whichever branch ran.
            return true;
        }

        /// <summary>
        /// The include background flag.
        /// </summary>
        protected bool _includeBackground;
    }
}
