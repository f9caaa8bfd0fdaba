namespace MapLib.Design_Tools
{
    /// <summary>
    /// The numbers a dam cross-section was made from, kept with its profile.
    /// </summary>
    public class DamCrossSectionByNumbers
    {
        public DamCrossSectionByNumbers Clone()
        {
            return (DamCrossSectionByNumbers)MemberwiseClone();
        }
    }
}
