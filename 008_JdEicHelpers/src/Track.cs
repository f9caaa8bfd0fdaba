/*
 * One guidance track inside an SWM curve set. It holds end points A and B, heading, shift, tram
 * settings, segment count and its full point path.
 */
using CommonLib.HelperCode;
using RallaRia.RepresentationSystem;
using System;
using System.Collections.Generic;

namespace JdEicHelpers
{
    public class Track : IAbLine
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public XYZPoint APoint { get; set; }
        public XYZPoint BPoint { get; set; }
        public double Heading { get; set; }
        public double EastShiftComponent { get; set; }
        public double NorthShiftComponent { get; set; }
        public TramLineAttribute TramLineAttribute { get; set; }
        /// <summary>
        /// CreatePathFromPoints sets this to the number of Path points minus one.
        /// </summary>
        public long NumberOfSegments { get; set; }
        public List<XYZPoint> Path { get; set; }
    }
}
