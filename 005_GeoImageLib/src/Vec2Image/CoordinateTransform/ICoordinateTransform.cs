/*
 * Contract for a point transform that works in place or into outputs and reports its hemisphere.
 */
using CommonLib.Models;

using GeoImageLib.Vec2Image.DataSources;

namespace GeoImageLib.Vec2Image.CoordinateTransform
{
    public interface ICoordinateTransform : IHasUtmZone
    {
        void Transform(ref double x, ref double y);
        void Transform(double x, double y, out double outX, out double outY);
        Hemisphere Hemisphere { get; }
    }
}
