using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommonLib.HelperCode;

namespace ImportExportLib
{
    /// <summary>
    /// Imported shapes: each inner list is one line, outline or group of points, in UTM metres.
    /// </summary>
    public class ImportPointsLayer : ImportLayer
    {
        private ImportPointsType _lineType;
        private Color _color = Colors.Black;
        private double _maxVerticalError;

        public ImportPointsLayer(ImportPointsType lineType, List<List<XYZPoint>> points, string name)
        {
            _lineType = lineType;
            Points = points ?? new List<List<XYZPoint>>();
            Name = name;
        }

        public List<List<XYZPoint>> Points { get; }

        /// <summary>
        /// A thinned copy of Points for very large shapes; null when none was made.
        /// </summary>
        public List<List<XYZPoint>> PointsSimplified { get; set; }

        public ImportPointsType LineType
        {
            get => _lineType;
            set => setValue(ref _lineType, value, nameof(LineType), nameof(LayerTypeDescription));
        }

        public Color Color
        {
            get => _color;
            set => setValue(ref _color, value);
        }

        /// <summary>
        /// The largest vertical error of the points, in metres; 0 for high accuracy data.
        /// </summary>
        public double MaxVerticalError
        {
            get => _maxVerticalError;
            set => setValue(ref _maxVerticalError, value);
        }

        public override Rect Extent
        {
            get
            {
                var all = Points.SelectMany(p => p).ToList();
                if (all.Count == 0)
                    return Rect.Empty;
                double minX = all.Min(p => p.X), minY = all.Min(p => p.Y);
                return new Rect(minX, minY, all.Max(p => p.X) - minX, all.Max(p => p.Y) - minY);
            }
        }

        public override string LayerTypeDescription => LineType.Description();
    }
}
