namespace MapLib.Design_Tools
{
    /// <summary>
    /// The part of a profile between two neighbouring nodes: ParentLeft's CurveRight and
    /// ParentRight's CurveLeft.
    /// </summary>
    public interface ISweepCurve
    {
        SweepNode ParentLeft { get; set; }

        SweepNode ParentRight { get; set; }

        /// <summary>
        /// The curve's height at offset x (between the two nodes).
        /// </summary>
        double GetElevation(double x);

        /// <summary>
        /// Puts the other curve between this curve's nodes in its place.
        /// </summary>
        void ReplaceWith(ISweepCurve other);

        /// <summary>
        /// A new node on the curve at offset x: this curve then ends at it, and a curve of the same
        /// kind runs on from it to the old right node, so the shape stays as it was.
        /// </summary>
        SweepNode Split(double x);
    }
}
