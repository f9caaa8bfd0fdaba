/*
 * Data holder for an adaptive guidance curve: one point list anchored at RefPoint, with ownership
 * names, shift, geometry and signal metadata, and a fixed type label.
 */
using CommonLib.HelperCode;
using RallaRia.EIC.Models.RCD.Enums;
using RallaRia.RepresentationSystem;
using System;
using System.Collections.Generic;

namespace JdEicHelpers
{
    public class AdaptiveCurveSet : IGuidancePath, IEicObject
    {
        public string Client { get; set; }
        public string Farm { get; set; }
        public string Field { get; set; }
        /// <summary>
        /// When CreatePathFromPoints builds this, RefPoint is made from only the X and Y of the
        /// first Curve point.
        /// </summary>
        public XYZPoint RefPoint { get; set; }
        public double EastShiftComponent { get; set; }
        public double NorthShiftComponent { get; set; }
        public DateTime LastModified { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public string GeometryType { get; set; }
        public string SignalType { get; set; }
        public long ShapeCount { get; set; }
        public List<XYZPoint> Curve { get; set; }
        public string EicObjectType { get => "Adaptive Curve"; }
    }
}
