using CommonLib.HelperCode;
using System.Collections.Generic;
using System.Windows.Media;

namespace MapLib
{
    /// <summary>
    /// A labelled, coloured 3-D polyline in UTM, as layers export their geometry.
    /// </summary>
    public class LineworkPath
    {
        public LineworkPath()
        {
        }

        /// <summary>
        /// The points in order, under the label.
        /// </summary>
        public LineworkPath(IEnumerable<XYZPoint> path, string label)
        {
            Label = label;
            foreach (var p in path)
                Path.Add(new XYZPoint<double>(p.X, p.Y, p.Z));
        }

        public string Label { get; set; }

        public Color LineColor { get; set; }

        public double Width { get; set; }

        public List<XYZPoint<double>> Path { get; set; } = new List<XYZPoint<double>>();
    }
}
