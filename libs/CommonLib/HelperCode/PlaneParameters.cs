namespace CommonLib.HelperCode
{
    /// <summary>
    /// A plane C·z = A·y + B·x + D, with y north and x east in metres: (A, B) / C is its rise per
    /// metre northwards and eastwards.
    /// </summary>
    public class PlaneParameters
    {
        public PlaneParameters(double a, double b, double c, double d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public double A { get; set; }

        public double B { get; set; }

        public double C { get; set; }

        public double D { get; set; }
    }
}
