namespace MapLib.Design_Tools
{
    /// <summary>
    /// Joining curves to their nodes.
    /// </summary>
    internal static class SweepCurves
    {
        /// <summary>
        /// Makes the curve the one between left and right, on both nodes.
        /// </summary>
        public static void Link(ISweepCurve curve, SweepNode left, SweepNode right)
        {
            if (curve == null)
                return;
            curve.ParentLeft = left;
            curve.ParentRight = right;
            if (left != null)
                left.CurveRight = curve;
            if (right != null)
                right.CurveLeft = curve;
        }
    }
}
