/*
 * Holds the tracking visual for one object on the 3D map: a tractor base, a tractor top and an
 * implement blade. Each part is a GeometryModel3D with its own array of transformed points. A
 * numbered constructor gives each instance distinct element names, and two lazily created brushes
 * paint the base and top in their configured colours.
 */
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace TrackMap3D
{
    /// <summary>
    /// Represents the tracking visual for objects on 3D map
    /// </summary>
    public class BladeModel
    {
        public static readonly string TRACTOR_ICON_BASE_NAME = "TrackingModel";
        public static readonly string TRACTOR_ICON_TOP_NAME = "TrackingModelTop";
        public static readonly string IMPLEMENT_ICON_NAME = "TrackingModelImplement";

        // Tractor
        public string TractorBaseName = TRACTOR_ICON_BASE_NAME;
        public string TractorTopName = TRACTOR_ICON_TOP_NAME;
        public Color TrackModelBaseColor = System.Windows.Media.Colors.Blue;
        public Color TrackModelTopColor = System.Windows.Media.Colors.Yellow;

        // Implement
        public string ImplementName = IMPLEMENT_ICON_NAME;

        /// <summary>
        /// Appending the number keeps names distinct between instances; for example 2 gives
        /// TrackingModel2, TrackingModelTop2 and TrackingModelImplement2. The field initialisers
        /// above run first, and this constructor then overwrites them.
        /// </summary>
        public BladeModel(int bladeModelNumber)
        {
            TractorBaseName = TRACTOR_ICON_BASE_NAME + bladeModelNumber.ToString();
            TractorTopName = TRACTOR_ICON_TOP_NAME + bladeModelNumber.ToString();
            ImplementName = IMPLEMENT_ICON_NAME + bladeModelNumber.ToString();
        }

        // 3D models
        public GeometryModel3D TractorModelBase = new GeometryModel3D();
        public GeometryModel3D TractorModelTop = new GeometryModel3D();
        public GeometryModel3D ImplementBlade = new GeometryModel3D();

        // Transformed 3D coordinates
        public Point3D[] TractorBaseTransformed;
        public Point3D[] TractorTopTransformed;
        public Point3D[] TrackImplementTransformed;

        public Brush _trackModelBaseBrush;
        public Brush TrackModelBaseBrush
        {
            get
            {
                // The brush is created on first read from the colour set at that moment, then
                // cached. Changing TrackModelBaseColor later does not alter it unless the backing
                // field is reset to null.
                return _trackModelBaseBrush ?? (_trackModelBaseBrush = new SolidColorBrush(TrackModelBaseColor));
            }
        }
        public Brush _trackModelTopBrush;
        public Brush TrackModelTopBrush
        {
            get
            {
                // Uses the same lazy caching as the base brush, built from TrackModelTopColor.
                return _trackModelTopBrush ?? (_trackModelTopBrush = new SolidColorBrush(TrackModelTopColor));
            }
        }
    }
}
