/*
 * Declares three routed UI commands for choosing a surface selection shape: polygon, rectangle or
 * magic wand. They are created once, so every binding and input gesture shares the same instances.
 */
using System.Windows.Input;

namespace ControlRegionSelection
{
    public class Commands
    {
        public static RoutedUICommand SelectPolygonArea { get; private set; }
        public static RoutedUICommand SelectRectangleArea { get; private set; }
        public static RoutedUICommand SelectMagicWandArea { get; private set; }

        /// <summary>
        /// Each command gets its display text, a command name and Commands as its owner type.
        /// </summary>
        static Commands()
        {
            SelectPolygonArea = new RoutedUICommand(
                "Select surface polygon area", "SelectSurfacePolygonArea", typeof(Commands));
            SelectRectangleArea = new RoutedUICommand(
                "Select surface rectangle area", "SelectSurfaceRectangleArea", typeof(Commands));
            SelectMagicWandArea = new RoutedUICommand(
                "Select magic wand area", "SelectMagicWandArea", typeof(Commands));
        }
    }
}
