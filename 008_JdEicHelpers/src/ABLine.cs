/*
 * Data holder for a straight AB guidance line. It holds ownership names, points A and B, heading,
 * shift, tram settings and save metadata, and reports a fixed type label.
 */
using CommonLib.HelperCode;
using RallaRia.RepresentationSystem;
using System;

namespace JdEicHelpers
{
    public class ABLine : IAbLine, IGuidancePath, IEicObject
    {
        public string Client { get; set; }
        public string Farm { get; set; }
        public string Field { get; set; }
        public XYZPoint APoint { get; set; }
        public XYZPoint BPoint { get; set; }
        public double Heading { get; set; }
        public double EastShiftComponent { get; set; }
        public double NorthShiftComponent { get; set; }
        public TramLineAttribute TramLineAttribute { get; set; }
        public DateTime LastModified { get; set; }
        public string Name { get; set; }
        public string GeometryType { get; set; }
        public string SignalType { get; set; }
        /// <summary>
        /// Among the guidance classes here, Active and SaveMethod appear only on this one.
        /// </summary>
        public bool Active { get; set; }

        public string SaveMethod { get; set; }

        public string EicObjectType { get => "AB Line"; }
    }
}
