/*
 * Describes an AB guidance line by its two points, heading, east and north shift components and
 * tram line attribute, all settable.
 */
namespace JdEicHelpers
{
    using CommonLib.HelperCode;

    public interface IAbLine
    {
        XYZPoint APoint { get; set; }

        XYZPoint BPoint { get; set; }

        double Heading { get; set; }

        double EastShiftComponent { get; set; }

        double NorthShiftComponent { get; set; }

        TramLineAttribute TramLineAttribute { get; set; }
    }
}
