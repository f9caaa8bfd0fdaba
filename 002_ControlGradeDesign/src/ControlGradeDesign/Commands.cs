using System.Windows.Input;

namespace ControlGradeDesign
{
    /// <summary>
    /// Routed commands the geometry editor and the map raise for the main screen to handle. The
    /// geometry commands take a Tuple whose first item is the layer they act on.
    /// </summary>
    public static class Commands
    {
        /// <summary>Inserts a vertex: Tuple&lt;LayerVariables, int vertex, int vertex2, Point&gt;.</summary>
        public static RoutedUICommand RegionInsertVertex { get; private set; } =
            new RoutedUICommand("Insert vertex", "RegionInsertVertex", typeof(Commands));

        /// <summary>Deletes the edge between two vertices: Tuple&lt;GeometryLayerVariables, int, int&gt;.</summary>
        public static RoutedUICommand RegionDeleteEdge { get; private set; } =
            new RoutedUICommand("Delete edge", "RegionDeleteEdge", typeof(Commands));

        /// <summary>Deletes a vertex: Tuple&lt;LayerVariables, int vertex&gt;.</summary>
        public static RoutedUICommand RegionDeleteVertex { get; private set; } =
            new RoutedUICommand("Delete vertex", "RegionDeleteVertex", typeof(Commands));

        /// <summary>Moves a vertex: Tuple&lt;LayerVariables, int vertex, int, Point, bool dragging, Point? undoPoint&gt;.</summary>
        public static RoutedUICommand RegionMoveVertex { get; private set; } =
            new RoutedUICommand("Move vertex", "RegionMoveVertex", typeof(Commands));

        /// <summary>Splits a geometry along a line: Tuple&lt;LayerVariables, Point start, Point end, bool optimizeVertices&gt;.</summary>
        public static RoutedUICommand RegionSplit { get; private set; } =
            new RoutedUICommand("Split geometry", "RegionSplit", typeof(Commands));

        /// <summary>Adds a drawn geometry: Tuple&lt;LayerVariables, Point[]&gt;.</summary>
        public static RoutedUICommand RegionAddGeometry { get; private set; } =
            new RoutedUICommand("Add geometry", "RegionAddGeometry", typeof(Commands));

        /// <summary>Edits the guide under the map's context menu.</summary>
        public static RoutedUICommand EditGuideCommand { get; private set; } =
            new RoutedUICommand("Edit guide", "EditGuide", typeof(Commands));

        /// <summary>Checks for, downloads and applies a program update now.</summary>
        public static RoutedUICommand OnlineUpdate { get; private set; } =
            new RoutedUICommand("Update now", "OnlineUpdate", typeof(Commands));
    }
}
