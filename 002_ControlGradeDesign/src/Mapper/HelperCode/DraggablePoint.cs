/*
 * Holds the display settings for a map point marker: its UTM center, name and tooltip text,
 * colors, border, pixel size, rotation, drag cursor and an optional custom polygon shape. The fill
 * brush is created lazily from FillColor and thrown away whenever FillColor changes, so Fill
 * always matches the current color. The two-argument-set constructor fills in the center, type,
 * color, tooltip and a square pixel size, and leaves the rest at their defaults.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mapper.HelperCode
{
    public class DraggablePoint 
    {
        public bool DisplayName { get; set; }

        /// <summary>
        /// The center of the point in UTM used for graphical display purposes.
        /// </summary>
        public System.Windows.Point CenterUtm { get; set; }

        public string PointName { get; set; } = string.Empty;

        public string PointToolTip { get; set; } = string.Empty;

        public string DisplayPointName { get; set; } = string.Empty;

        /// <summary>
        /// The default fill is white unless the constructor or the setter changes it.
        /// </summary>
        private Color _fillColor = Colors.White;

        public Color FillColor
        {
            set
            {
                _fillColor = value;
                // Clearing the cached brush makes the next read of Fill build a new brush with the
                // new color.
                _fillBrush = null;
            }
            get
            {
                return _fillColor;
            }
        }

        public Color BorderColor { get; set; } = Colors.Black;

        public double BorderThickness { get; set; } = 2;
        /// <summary>
        /// The default marker is 16 by 16 pixels. The constructor sets both dimensions to the same
        /// size value.
        /// </summary>
        public double PixelWidth { get; set; } = 16;
        public double PixelHeight { get; set; } = 16;

        private SolidColorBrush _fillBrush;

        /// <summary>
        /// The brush is built on first read and reused until FillColor is set again.
        /// </summary>
        public SolidColorBrush Fill
        {
            get
            {
                if (_fillBrush == null)
                    _fillBrush = new SolidColorBrush(FillColor);
                return _fillBrush;
            }
        }

        public double FontSize { get; set; } = 12;

        /// <summary>
        /// Create an empty point.
        /// </summary>
        public DraggablePoint()
        {

        }

        /// <summary>
        /// Create the point.
        /// </summary>
        /// <param name="centerUtm">Real-world coordinates useful for display purposes (such as running converstions).  Should be in the Zone that we are running in.</param>
        public DraggablePoint(System.Windows.Point centerUtm, DraggablePointTypes pointType,
            Color fillColor, double size, string tooltip) : this()
        {
            // PointName, DisplayPointName and DisplayName are not set here and keep their
            // defaults.
            this.CenterUtm = centerUtm;
            this.PointToolTip = tooltip;
            this.DraggablePointType = pointType;
            // Going through the property setter, not the field, keeps the cached brush cleared.
            this.FillColor = fillColor;
            this.PixelWidth = size;
            this.PixelHeight = size;
        }

        public double Rotation { get; set; } = 0;
        public DraggablePointTypes DraggablePointType { get; set; }


        public Cursor DragCursor
        {
            // The drag cursor defaults to the hand cursor.
            get; set;
        }  = System.Windows.Input.Cursors.Hand;
        /// <summary>
        /// This is null unless assigned. Nothing in this class builds a shape.
        /// </summary>
        public Polygon CustomPointShape { get; set; }
    }
}
