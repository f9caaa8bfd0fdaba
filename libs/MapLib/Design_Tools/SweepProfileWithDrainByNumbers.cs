using System.Windows;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// A profile for a drain given by numbers: its bottom from one (offset, height) point to the
    /// other, with batters to the ground.
    /// </summary>
    public class SweepProfileWithDrainByNumbers : SweepProfile
    {
        public SweepProfileWithDrainByNumbers()
        {
        }

        public SweepProfileWithDrainByNumbers(Point bottomLeft, Point bottomRight)
            : base(new[] { bottomLeft, bottomRight })
        {
        }
    }
}
