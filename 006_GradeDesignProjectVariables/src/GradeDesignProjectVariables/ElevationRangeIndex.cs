/*
 * Holds one legend entry: an elevation interval from MinElevation to MaxElevation and an RGB
 * colour, with an opaque brush built once from the three channels.
 */
using System.Windows.Media;
using System.Windows;

namespace GradeDesignProjectVariables
{
    public class ElevationRangeIndex
    {
        public ElevationRangeIndex(double min, double max, int red, int green, int blue)
        {
            this.MinElevation = min;
            this.MaxElevation = max;
            this.Red = red;
            this.Green = green;
            this.Blue = blue;
            // Each channel is cast to byte, so 256 becomes 0; later changes to Red, Green or Blue
            // do not rebuild this brush.
            this.RectangleColor = new SolidColorBrush(Color.FromArgb(255, (byte)this.Red, (byte)this.Green, (byte)this.Blue));
        }

        public double MinElevation { get; set; }
        public double MaxElevation { get; set; }
        public SolidColorBrush RectangleColor { get; set; }
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }

    }
}
