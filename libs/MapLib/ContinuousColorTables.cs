using System;
using System.Collections.Generic;
using System.Linq;

namespace MapLib
{
    /// <summary>
    /// A colour ramp of 256 steps: step 0 colours the low end of the range drawn, step 255 the
    /// high end. Colour parts run 0..255.
    /// </summary>
    public class ContinuousColorTables
    {
        public const int STEPS = 256;

        public ContinuousColorTables()
        {
        }

        /// <summary>
        /// The ramp over minimum..maximum taken from thematic classes: each step gets the colour
        /// of the class holding its value. With interpolate, colours blend between the middles of
        /// neighbouring classes instead of changing in steps. A step no class holds takes the
        /// colour of the nearest class.
        /// </summary>
        public ContinuousColorTables(double minimum, double maximum, List<DiscreteColorTableEntry> entries, bool interpolate)
        {
            if (entries == null || entries.Count == 0)
                throw new ArgumentException("A colour table needs at least one class.", nameof(entries));

            var ordered = entries.OrderBy(e => 0.5 * (e.Minimum + e.Maximum)).ToList();
            for (int i = 0; i < STEPS; i++)
            {
                double value = minimum + (maximum - minimum) * i / (STEPS - 1);
                if (interpolate)
                {
                    setInterpolated(i, value, ordered);
                }
                else
                {
                    var entry = entries.FirstOrDefault(e => e.Contains(value))
                                ?? ordered.OrderBy(e => Math.Min(Math.Abs(value - e.Minimum), Math.Abs(value - e.Maximum))).First();
                    Set(i, entry.Red, entry.Green, entry.Blue);
                }
            }
        }

        private void setInterpolated(int step, double value, List<DiscreteColorTableEntry> ordered)
        {
            var middles = ordered.Select(e => 0.5 * (e.Minimum + e.Maximum)).ToList();
            if (value <= middles[0])
            {
                Set(step, ordered[0].Red, ordered[0].Green, ordered[0].Blue);
                return;
            }
            for (int k = 1; k < ordered.Count; k++)
            {
                if (value <= middles[k])
                {
                    double f = middles[k] == middles[k - 1] ? 1 : (value - middles[k - 1]) / (middles[k] - middles[k - 1]);
                    var a = ordered[k - 1];
                    var b = ordered[k];
                    Set(step, blend(a.Red, b.Red, f), blend(a.Green, b.Green, f), blend(a.Blue, b.Blue, f));
                    return;
                }
            }
            var last = ordered[ordered.Count - 1];
            Set(step, last.Red, last.Green, last.Blue);
        }

        private static int blend(int a, int b, double f)
        {
            return (int)Math.Round(a + (b - a) * f);
        }

        public int[] ColorTableRed { get; set; } = new int[STEPS];

        public int[] ColorTableGreen { get; set; } = new int[STEPS];

        public int[] ColorTableBlue { get; set; } = new int[STEPS];

        internal void Set(int step, int red, int green, int blue)
        {
            ColorTableRed[step] = red;
            ColorTableGreen[step] = green;
            ColorTableBlue[step] = blue;
        }

        /// <summary>
        /// A ramp running through the given colours (red, green, blue) at even spacing.
        /// </summary>
        internal static ContinuousColorTables FromStops(params (int red, int green, int blue)[] stops)
        {
            var table = new ContinuousColorTables();
            for (int i = 0; i < STEPS; i++)
            {
                double position = (double)i / (STEPS - 1) * (stops.Length - 1);
                int k = Math.Min(stops.Length - 2, (int)Math.Floor(position));
                double f = position - k;
                table.Set(i, blend(stops[k].red, stops[k + 1].red, f), blend(stops[k].green, stops[k + 1].green, f), blend(stops[k].blue, stops[k + 1].blue, f));
            }
            return table;
        }
    }
}
