/*
 * Gives heights along a straight line between two profile nodes by interpolating their EffectiveY,
 * and splits it by inserting a node on the line. SweepCurves.Link sets the curve's parents and the
 * nodes' curve references together.
 */
using System;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// A straight line between two profile nodes.
    /// </summary>
    public class StraightCurve : ISweepCurve
    {
        public StraightCurve()
        {
        }

        /// <summary>
        /// The line from left to right, set as left's right curve and right's left curve.
        /// </summary>
        public StraightCurve(SweepNode left, SweepNode right)
        {
            SweepCurves.Link(this, left, right);
        }

        public SweepNode ParentLeft { get; set; }

        public SweepNode ParentRight { get; set; }

        public double GetElevation(double x)
        {
            if (ParentLeft == null || ParentRight == null)
                return ParentLeft?.EffectiveY ?? ParentRight?.EffectiveY ?? double.NaN;
            double width = ParentRight.X - ParentLeft.X;
            // Nodes at the same offset would divide by zero, so the left height is used.
            if (Math.Abs(width) < 1e-12)
                return ParentLeft.EffectiveY;
            // Example: left at X 0, EffectiveY 2 and right at X 10, EffectiveY 7 give 2 + 0.4 · 5
            // = 4 at x = 4.
            return ParentLeft.EffectiveY + (x - ParentLeft.X) / width * (ParentRight.EffectiveY - ParentLeft.EffectiveY);
        }

        public void ReplaceWith(ISweepCurve other)
        {
            SweepCurves.Link(other, ParentLeft, ParentRight);
        }

        public SweepNode Split(double x)
        {
            var node = new SweepNode(x, GetElevation(x)) { CurveLink = ParentLeft?.CurveLink ?? CurveLink.Both };
            if (ParentLeft != null)
                node.LongSectionOffset = ParentLeft.LongSectionOffset;
            node.Y = GetElevation(x) - node.LongSectionOffset;
            // ParentRight is saved first because the next Link makes this curve end at the new
            // node.
            var right = ParentRight;
            SweepCurves.Link(this, ParentLeft, node);
            SweepCurves.Link(new StraightCurve(), node, right);
            return node;
        }
    }
}
