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
        public string Label { get; set; }

        public Color LineColor { get; set; }

        public double Width { get; set; }

        public List<XYZPoint<double>> Path { get; set; } = new List<XYZPoint<double>>();
    }
}
