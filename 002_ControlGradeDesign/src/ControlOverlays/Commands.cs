/*
 * Holds the routed UI commands that the overlay editors and their windows raise, each a single
 * static instance with display text, a name and Commands as its owner type. Code raises a command
 * with Execute, as CircleOverlayEditor does with CreateCircle by passing the overlay as the
 * parameter and the map control as the target. A command binding for that same instance then
 * handles it. Because bindings match by instance, these objects must stay the same once bindings
 * are attached.
 */
using System.Windows.Input;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ControlOverlays.Models;

namespace ControlOverlays
{
    public class Commands
    {
        /// <summary>
        /// The initializer runs once, when the type is first used. The private setter means only
        /// Commands itself could swap the instance.
        /// </summary>
        public static RoutedUICommand CreateCircle { get; private set; } = 
            new RoutedUICommand("Create circle overlay", "OverlayCreateCircle", typeof(Commands));
        public static RoutedUICommand CreateLine { get; private set; } =
            new RoutedUICommand("Create line overlay", "OverlayCreateLine", typeof(Commands));
        public static RoutedUICommand DeleteLine { get; private set; } =
            new RoutedUICommand("Delete line label", "OverlayDeleteLine", typeof(Commands));
        public static RoutedUICommand CreateStrip { get; private set; } =
            new RoutedUICommand("Create strip overlay", "OverlayCreateStrip", typeof(Commands));
        public static RoutedUICommand CreatePolyline { get; private set; } =
            new RoutedUICommand("Create polyline overlay", "OverlayCreatePolyline", typeof(Commands));
        public static RoutedUICommand CreatePolygon { get; private set; } =
            new RoutedUICommand("Create polygon overlay", "OverlayCreatePolygon", typeof(Commands));
        public static RoutedUICommand CreateDam { get; private set; } =
            new RoutedUICommand("Create dam", "OverlayCreateDam", typeof(Commands));
        public static RoutedUICommand CreateABLines { get; private set; } =
            new RoutedUICommand("Create AB lines overlay", "OverlayCreateABLines", typeof(Commands));
        public static RoutedUICommand CreateElevationsGrid { get; private set; } =
            new RoutedUICommand("Create elevations grid overlay", "OverlayCreateElevationsGrid", typeof(Commands));
        public static RoutedUICommand CreateSlopesGrid { get; private set; } =
            new RoutedUICommand("Create slopes grid overlay", "OverlayCreateSlopesGrid", typeof(Commands));
        public static RoutedUICommand CreateContourLines { get; private set; } =
            new RoutedUICommand("Create contour lines overlay", "OverlayCreateContourLines", typeof(Commands));
        public static RoutedUICommand CreatePoint { get; private set; } =
            new RoutedUICommand("Create point label overlay", "OverlayCreatePointLabel", typeof(Commands));
        public static RoutedUICommand DeletePoint { get; private set; } =
            new RoutedUICommand("Delete point label", "OverlayDeletePointLabel", typeof(Commands));
        /// <summary>
        /// This is the command object, separate from the editors' MoveVertex method that the drag
        /// handlers call.
        /// </summary>
        public static RoutedUICommand MoveVertex { get; private set; } =
            new RoutedUICommand("Move overlay vertex", "OverlayMoveVertex", typeof(Commands));
        public static RoutedUICommand DeleteVertex { get; private set; } =
            new RoutedUICommand("Delete overlay vertex", "OverlayDeleteVertex", typeof(Commands));
        public static RoutedUICommand InsertVertex { get; private set; } =
            new RoutedUICommand("Insert overlay vertex", "OverlayInsertVertex", typeof(Commands));
        public static RoutedUICommand AddVertex { get; private set; } =
            new RoutedUICommand("Add overlay vertex", "OverlayAddVertex", typeof(Commands));
        /// <summary>
        /// SplitPolyline and AddPolylinePoint use a Polyline prefix in their names instead of
        /// Overlay.
        /// </summary>
        public static RoutedUICommand SplitPolyline { get; private set; } =
            new RoutedUICommand("Split polyline vertex", "PolylineSplitVertex", typeof(Commands));
        public static RoutedUICommand AddPolylinePoint { get; private set; } =
            new RoutedUICommand("Add vertex in polyline", "PolylineAddVertex", typeof(Commands));

        /// <summary>
        /// Its name string, OverlayReplace, differs from the property name. Bindings match the
        /// instance, not the name.
        /// </summary>
        public static RoutedUICommand UpdateGeometryParameters { get; private set; } =
           new RoutedUICommand("Updated design parameters", "OverlayReplace", typeof(Commands));
        /// <summary>
        /// Unlike most entries, its name has no Overlay prefix.
        /// </summary>
        public static RoutedUICommand CreateSlopeIndicator { get; private set; } =
            new RoutedUICommand("Create slope indicator", "CreateSlopeIndicator", typeof(Commands));

        /// <summary>
        /// Clears the undo and redo history (an editor whose vertex numbering changed under the
        /// recorded steps).
        /// </summary>
        public static RoutedUICommand ResetUndoRedo { get; private set; } =
            new RoutedUICommand("Reset undo and redo", "ResetUndoRedo", typeof(Commands));

        /// <summary>
        /// Private backing instance for flow paths. CreateFlowPaths and OVERLAYCREATEFLOWPATHS1
        /// both return this one object, so a binding on either property matches a command executed
        /// through the other.
        /// </summary>
        private static readonly RoutedUICommand OVERLAYCREATEFLOWPATHS = new RoutedUICommand("Create flow paths guide", "CreateFlowPaths", typeof(Commands));
        public static RoutedUICommand CreateFlowPaths => OVERLAYCREATEFLOWPATHS1;
        public static RoutedUICommand OVERLAYCREATEFLOWPATHS1 => OVERLAYCREATEFLOWPATHS;
    }
}
