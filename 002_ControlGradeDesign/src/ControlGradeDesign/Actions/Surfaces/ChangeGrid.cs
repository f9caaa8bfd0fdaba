using ControlLayerManagement.Models;
using MapLib;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Surfaces
{
    /// <summary>
    /// A surface's grid changed by a tool: Execute gives the surface its grid after the change,
    /// Undo the grid it had before.
    /// </summary>
    public class ChangeGrid : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = { "layer" };

        private readonly ElevationLayerVariables _layer;
        private readonly SerializableGridLayer _before;
        private readonly SerializableGridLayer _after;

        public ChangeGrid(ElevationLayerVariables layer, SerializableGridLayer before)
        {
            TargetItem = _layer = layer;
            _before = before;
            _after = layer.GetGridState();
            _Script = FormatScript(ARGUMENT_NAMES, layer);
        }

        public override bool Execute()
        {
            _layer.GridLayer = _after.Clone();
            return true;
        }

        public override bool Undo()
        {
            _layer.GridLayer = _before.Clone();
            return true;
        }
    }
}
