using System.Windows.Input;

namespace ControlLayerManagement
{
    /// <summary>
    /// Routed commands the layer panel and the tools raise on the map; the main screen handles them
    /// with undoable layer actions. Each parameter is a Tuple whose first item is the layers
    /// collection it acts on.
    /// </summary>
    public static class Commands
    {
        /// <summary>Shows or hides a layer: Tuple&lt;LayerVariablesCollection, int index, bool active, bool&gt;.</summary>
        public static RoutedUICommand ActivateIndividual { get; private set; } =
            new RoutedUICommand("Show or hide layer", "LayerActivateIndividual", typeof(Commands));

        /// <summary>Sets a layer's opacity: Tuple&lt;LayerVariablesCollection, int index, double opacity, bool dragging, double? undoValue&gt;.</summary>
        public static RoutedUICommand VisibilitySet { get; private set; } =
            new RoutedUICommand("Set layer opacity", "LayerVisibilitySet", typeof(Commands));

        /// <summary>Renames a layer: Tuple&lt;LayerVariablesCollection, int index, string name&gt;.</summary>
        public static RoutedUICommand LayerSetDisplayName { get; private set; } =
            new RoutedUICommand("Rename layer", "LayerSetDisplayName", typeof(Commands));

        /// <summary>Selects a layer: Tuple&lt;LayerVariablesCollection, int index, bool selected, bool addToSelection&gt;.</summary>
        public static RoutedUICommand SelectIndividual { get; private set; } =
            new RoutedUICommand("Select layer", "LayerSelectIndividual", typeof(Commands));

        /// <summary>Deletes a layer: Tuple&lt;LayerVariablesCollection, int index&gt;.</summary>
        public static RoutedUICommand LayerDelete { get; private set; } =
            new RoutedUICommand("Delete layer", "LayerDelete", typeof(Commands));

        /// <summary>Deletes several layers: Tuple&lt;LayerVariablesCollection, List&lt;LayerVariables&gt;&gt;.</summary>
        public static RoutedUICommand LayersDelete { get; private set; } =
            new RoutedUICommand("Delete layers", "LayersDelete", typeof(Commands));

        /// <summary>
        /// Adds a design elevation layer: Tuple&lt;ElevationLayerVariables newLayer, ElevationLayerVariables target,
        /// int operation (SurfaceOperation: 0 replace, 1 merge, 2 clear), bool select, SerializableGridLayer undoGrid&gt;.
        /// </summary>
        public static RoutedUICommand LayerAddDesignElevation { get; private set; } =
            new RoutedUICommand("Add design elevation layer", "LayerAddDesignElevation", typeof(Commands));

        /// <summary>Switches the layers panel to a tab: a LayerTab value.</summary>
        public static RoutedUICommand ChangeLayerTabIndex { get; private set; } =
            new RoutedUICommand("Change layer tab", "LayerChangeTabIndex", typeof(Commands));

        /// <summary>Creates a boundary from the selected elevation layer: the elevation layers collection.</summary>
        public static RoutedUICommand LayerCreateBoundaryFromSelected { get; private set; } =
            new RoutedUICommand("Create boundary from selected layer", "LayerCreateBoundaryFromSelected", typeof(Commands));

        /// <summary>Creates a region from the selected elevation layer: the elevation layers collection.</summary>
        public static RoutedUICommand LayerCreateRegionFromSelected { get; private set; } =
            new RoutedUICommand("Create region from selected layer", "LayerCreateRegionFromSelected", typeof(Commands));
    }
}
