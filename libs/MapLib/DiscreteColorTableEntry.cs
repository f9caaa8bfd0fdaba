namespace MapLib
{
    /// <summary>
    /// One class of a thematic colour table: values from Minimum to Maximum (both included) are
    /// drawn in this colour. Colour parts run 0..255.
    /// </summary>
    public class DiscreteColorTableEntry
    {
        public DiscreteColorTableEntry()
        {
        }

        public DiscreteColorTableEntry(double minimum, double maximum, int red, int green, int blue, int alpha)
        {
            Minimum = minimum;
            Maximum = maximum;
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
        }

        public double Minimum { get; set; }

        public double Maximum { get; set; }

        public int Red { get; set; }

        public int Green { get; set; }

        public int Blue { get; set; }

        public int Alpha { get; set; } = 255;

        public bool Contains(double value)
        {
            return value >= Minimum && value <= Maximum;
        }
    }
}
