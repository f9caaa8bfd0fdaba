namespace ControlProfile
{
    /// <summary>
    /// A sample of a profile: where it was taken (UTM), its distance along the profile from A, and
    /// the surface's value there (an elevation or a slope); null where the surface has none.
    /// </summary>
    public class PointData
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double Distance { get; set; }

        public double? Value { get; set; }
    }
}
