using System;
using System.Globalization;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Converts values held in metric units to the units the user chose for display, and back.
    /// Small areas are shown in the square of the length unit's family (m² or ft²).
    /// </summary>
    public static class Units
    {
        private const double METERS_PER_FOOT = 0.3048;
        private const double METERS_PER_INCH = 0.0254;
        private const double CUBIC_METERS_PER_CUBIC_YARD = 0.764554857984;

        public static LengthTypes LengthType { get; set; } = LengthTypes.Meters;

        public static SolidVolumeTypes VolumeType { get; set; } = SolidVolumeTypes.CubicMeters;

        public static AreaTypes AreaType { get; set; } = AreaTypes.Hectares;

        private const double SQUARE_METERS_PER_ACRE = 4046.8564224;

        private static double metersPerLengthUnit(LengthTypes type)
        {
            switch (type)
            {
                case LengthTypes.Feet:
                    return METERS_PER_FOOT;
                case LengthTypes.Inches:
                    return METERS_PER_INCH;
                case LengthTypes.Millimeters:
                    return 0.001;
                default:
                    return 1;
            }
        }

        private static bool isImperial => LengthType == LengthTypes.Feet || LengthType == LengthTypes.Inches;

        private static double squareMetersPerSmallAreaUnit => isImperial ? METERS_PER_FOOT * METERS_PER_FOOT : 1;

        private static double cubicMetersPerVolumeUnit => VolumeType == SolidVolumeTypes.CubicYards ? CUBIC_METERS_PER_CUBIC_YARD : 1;

        public static double Meters2ChosenLengthUnits(this double meters)
        {
            return meters / metersPerLengthUnit(LengthType);
        }

        public static double ChosenLengthUnits2Meters(this double value)
        {
            return value * metersPerLengthUnit(LengthType);
        }

        public static double SquareMeters2ChosenAreaUnits(this double squareMeters)
        {
            return AreaType == AreaTypes.Acres ? squareMeters / SQUARE_METERS_PER_ACRE : squareMeters / 10000;
        }

        public static double CubicMeters2ChosenVolumeUnits(this double cubicMeters)
        {
            return cubicMeters / cubicMetersPerVolumeUnit;
        }

        public static string CurrentAreaUnitAbbreviation()
        {
            return AreaType == AreaTypes.Acres ? "ac" : "ha";
        }

        public static string CurrentSolidVolumeUnitAbbreviation()
        {
            return VolumeType == SolidVolumeTypes.CubicYards ? "yd³" : "m³";
        }

        public static string CurrentLengthUnitAbbreviation()
        {
            switch (LengthType)
            {
                case LengthTypes.Feet:
                    return "ft";
                case LengthTypes.Inches:
                    return "in";
                case LengthTypes.Millimeters:
                    return "mm";
                default:
                    return "m";
            }
        }

        /// <summary>
        /// The length in the chosen unit with its abbreviation, e.g. "12.5 m".
        /// </summary>
        public static string FormatAsChosenLengthUnits(this double meters, string format = "0.##", IFormatProvider formatProvider = null)
        {
            return meters.Meters2ChosenLengthUnits().ToString(format, formatProvider ?? CultureInfo.CurrentCulture) + " " + CurrentLengthUnitAbbreviation();
        }

        /// <summary>
        /// A speed in metres per second in the chosen length unit per second (m/s or ft/s).
        /// </summary>
        public static double MetersPerSecond2ChosenVelocityUnits(this double metersPerSecond)
        {
            return isImperial ? metersPerSecond / METERS_PER_FOOT : metersPerSecond;
        }

        public static string CurrentVelocityUnitAbbreviation()
        {
            return isImperial ? "ft/s" : "m/s";
        }

        /// <summary>
        /// The length, in metres, that is a round number (one significant figure) in the chosen
        /// unit, e.g. 10 m shown in feet (32.8 ft) becomes 30 ft = 9.144 m.
        /// </summary>
        public static double GetNicelyRoundedLengthUnits(double meters)
        {
            double unit = metersPerLengthUnit(LengthType);
            return roundToOneSignificantFigure(meters / unit) * unit;
        }

        /// <summary>
        /// The area, in square metres, that is a round number in m² or ft², as the chosen length
        /// unit goes.
        /// </summary>
        public static double GetNicelyRoundedSmallAreaUnits(double squareMeters)
        {
            double unit = squareMetersPerSmallAreaUnit;
            return roundToOneSignificantFigure(squareMeters / unit) * unit;
        }

        /// <summary>
        /// The volume, in cubic metres, that is a round number in the chosen volume unit.
        /// </summary>
        public static double GetNicelyRoundedVolumeUnits(double cubicMeters)
        {
            double unit = cubicMetersPerVolumeUnit;
            return roundToOneSignificantFigure(cubicMeters / unit) * unit;
        }

        /// <summary>
        /// The length unit water depths are shown in.
        /// </summary>
        public static LengthTypes WaterDepthType { get; set; } = LengthTypes.Millimeters;

        public static LiquidVolumeTypes IrrigationVolumeType { get; set; } = LiquidVolumeTypes.AcreInches;

        private const double CUBIC_METERS_PER_ACRE_INCH = SQUARE_METERS_PER_ACRE * METERS_PER_INCH;

        private static string lengthAbbreviation(LengthTypes type)
        {
            switch (type)
            {
                case LengthTypes.Feet:
                    return "ft";
                case LengthTypes.Inches:
                    return "in";
                case LengthTypes.Millimeters:
                    return "mm";
                default:
                    return "m";
            }
        }

        public static double Meters2ChosenWaterDepthUnits(this double meters)
        {
            return meters / metersPerLengthUnit(WaterDepthType);
        }

        public static double ChosenWaterDepthUnits2Meters(this double value)
        {
            return value * metersPerLengthUnit(WaterDepthType);
        }

        public static string CurrentWaterDepthUnitAbbreviation()
        {
            return lengthAbbreviation(WaterDepthType);
        }

        /// <summary>
        /// The water depth in the chosen unit with its abbreviation, e.g. "25 mm".
        /// </summary>
        public static string FormatAsChosenWaterDepthUnits(this double meters, string format = "0.##", IFormatProvider formatProvider = null)
        {
            return meters.Meters2ChosenWaterDepthUnits().ToString(format, formatProvider ?? CultureInfo.CurrentCulture) + " " + CurrentWaterDepthUnitAbbreviation();
        }

        public static double CubicMeters2ChosenIrrigationVolumeUnits(this double cubicMeters)
        {
            return cubicMeters / CUBIC_METERS_PER_ACRE_INCH;
        }

        public static string CurrentIrrigationVolumeUnitAbbreviation()
        {
            return "ac-in";
        }

        public static string CurrentIrrigationVolumeUnitName()
        {
            return "acre-inch";
        }

        /// <summary>
        /// The volume of water in the chosen unit with its abbreviation, e.g. "3.2 ac-in".
        /// </summary>
        public static string FormatAsChosenIrrigationUnits(this double cubicMeters, string format = "0.##", IFormatProvider formatProvider = null)
        {
            return cubicMeters.CubicMeters2ChosenIrrigationVolumeUnits().ToString(format, formatProvider ?? CultureInfo.CurrentCulture) + " " + CurrentIrrigationVolumeUnitAbbreviation();
        }

        /// <summary>
        /// The area in the chosen unit with its abbreviation, e.g. "1.5 ha".
        /// </summary>
        public static string FormatAsChosenAreaUnits(this double squareMeters, string format = "0.##", IFormatProvider formatProvider = null)
        {
            return squareMeters.SquareMeters2ChosenAreaUnits().ToString(format, formatProvider ?? CultureInfo.CurrentCulture) + " " + CurrentAreaUnitAbbreviation();
        }

        /// <summary>
        /// The solid volume in the chosen unit with its abbreviation, e.g. "120 m³".
        /// </summary>
        public static string FormatAsChosenVolumeUnits(this double cubicMeters, string format = "0.##", IFormatProvider formatProvider = null)
        {
            return cubicMeters.CubicMeters2ChosenVolumeUnits().ToString(format, formatProvider ?? CultureInfo.CurrentCulture) + " " + CurrentSolidVolumeUnitAbbreviation();
        }

        private static double roundToOneSignificantFigure(double value)
        {
            if (value == 0 || double.IsNaN(value) || double.IsInfinity(value))
                return value;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(value))));
            return Math.Round(value / magnitude, MidpointRounding.AwayFromZero) * magnitude;
        }
    }
}
