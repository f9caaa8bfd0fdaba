using System;

namespace ControlOverlays.ContoursTool.ContourModels
{
    /// <summary>
    /// The contours can't carry water as designed (e.g. a level contour, or no surface under
    /// them), so the water flow can't be worked out.
    /// </summary>
    public class DrainageValidationException : Exception
    {
        public DrainageValidationException(string message)
            : base(message)
        {
        }
    }
}
