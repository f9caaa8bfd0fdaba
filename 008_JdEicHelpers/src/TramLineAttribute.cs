/*
 * Holds tram offset and tram spacing as integers. Both are required by the constructor and can be
 * changed later.
 */
namespace JdEicHelpers
{
    public class TramLineAttribute
    {
        public TramLineAttribute(int tramOffset, int tramSpacing)
        {
            TramOffset = tramOffset;
            TramSpacing = tramSpacing;
        }

        public int TramOffset { get; set; }
        public int TramSpacing { get; set; }
    }
}
