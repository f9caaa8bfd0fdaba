using System;
using System.Windows;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// A cubic Bezier between two profile nodes, with two handles whose offsets are kept between
    /// the nodes, so the curve has one height for each offset. The handles start a third of the
    /// way along the straight line from each node.
    /// </summary>
    public class BezierCurveConstrained : ISweepCurve
    {
        private Point? _handleLeft;
        private Point? _handleRight;

        public BezierCurveConstrained(SweepNode left, SweepNode right)
        {
            SweepCurves.Link(this, left, right);
        }

        /// <summary>
        /// A Bezier between the nodes of the given curve (not yet put in its place).
        /// </summary>
        public BezierCurveConstrained(ISweepCurve curve)
        {
            ParentLeft = curve?.ParentLeft;
            ParentRight = curve?.ParentRight;
        }

        public SweepNode ParentLeft { get; set; }

        public SweepNode ParentRight { get; set; }

        /// <summary>
        /// The handle belonging to the left node.
        /// </summary>
        public Point HandleLeft
        {
            get { return _handleLeft ?? pointAlong(1.0 / 3); }
            set { _handleLeft = clamp(value); }
        }

        /// <summary>
        /// The handle belonging to the right node.
        /// </summary>
        public Point HandleRight
        {
            get { return _handleRight ?? pointAlong(2.0 / 3); }
            set { _handleRight = clamp(value); }
        }

        public double GetElevation(double x)
        {
            if (ParentLeft == null || ParentRight == null)
                return ParentLeft?.EffectiveY ?? ParentRight?.EffectiveY ?? double.NaN;
            var p0 = ParentLeft.Location;
            var p3 = ParentRight.Location;
            var p1 = clamp(HandleLeft);
            var p2 = clamp(HandleRight);
            if (Math.Abs(p3.X - p0.X) < 1e-12)
                return p0.Y;
            // The offset grows with t, so t is found by bisection.
            return bezier(p0.Y, p1.Y, p2.Y, p3.Y, parameterAt(x, p0, p1, p2, p3));
        }

        public void ReplaceWith(ISweepCurve other)
        {
            SweepCurves.Link(other, ParentLeft, ParentRight);
        }

        /// <summary>
        /// Splits the curve where it reaches offset x (de Casteljau), so both halves keep its shape.
        /// </summary>
        public SweepNode Split(double x)
        {
            var p0 = ParentLeft.Location;
            var p1 = clamp(HandleLeft);
            var p2 = clamp(HandleRight);
            var p3 = ParentRight.Location;
            double t = parameterAt(x, p0, p1, p2, p3);
            Point lerp(Point a, Point b) => new Point(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y));
            var a1 = lerp(p0, p1);
            var b1 = lerp(p1, p2);
            var c1 = lerp(p2, p3);
            var a2 = lerp(a1, b1);
            var b2 = lerp(b1, c1);
            var middle = lerp(a2, b2);

            var node = new SweepNode { X = middle.X, CurveLink = ParentLeft.CurveLink, LongSectionOffset = ParentLeft.LongSectionOffset };
            node.EffectiveY = middle.Y;
            var right = ParentRight;
            SweepCurves.Link(this, ParentLeft, node);
            _handleLeft = a1;
            _handleRight = a2;
            var rest = new BezierCurveConstrained(node, right);
            rest._handleLeft = b2;
            rest._handleRight = c1;
            return node;
        }

        private static double parameterAt(double x, Point p0, Point p1, Point p2, Point p3)
        {
            if (Math.Abs(p3.X - p0.X) < 1e-12)
                return 0.5;
            double low = 0, high = 1;
            bool increasing = p3.X > p0.X;
            for (int i = 0; i < 60; i++)
            {
                double mid = (low + high) / 2;
                if ((bezier(p0.X, p1.X, p2.X, p3.X, mid) < x) == increasing)
                    low = mid;
                else
                    high = mid;
            }
            return (low + high) / 2;
        }

        private static double bezier(double a, double b, double c, double d, double t)
        {
            double u = 1 - t;
            return u * u * u * a + 3 * u * u * t * b + 3 * u * t * t * c + t * t * t * d;
        }

        private Point pointAlong(double fraction)
        {
            if (ParentLeft == null || ParentRight == null)
                return new Point();
            var a = ParentLeft.Location;
            var b = ParentRight.Location;
            return new Point(a.X + fraction * (b.X - a.X), a.Y + fraction * (b.Y - a.Y));
        }

        private Point clamp(Point handle)
        {
            if (ParentLeft == null || ParentRight == null)
                return handle;
            double min = Math.Min(ParentLeft.X, ParentRight.X), max = Math.Max(ParentLeft.X, ParentRight.X);
            return new Point(Math.Max(min, Math.Min(max, handle.X)), handle.Y);
        }
    }
}
