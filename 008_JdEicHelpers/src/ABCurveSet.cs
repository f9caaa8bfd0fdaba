/*
 * Holds one AB curve guidance record, with the client, farm and field it belongs to, end points A
 * and B, heading, east and north shift, tram settings, and a centre curve with separate left and
 * right curve sets as nested point lists. Its type label is fixed.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;

namespace JdEicHelpers
{
    public class ABCurveSet : IAbLine, IGuidancePath, IEicObject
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
        public string FileName { get; set; }
        public string GeometryType { get; set; }
        public string SignalType { get; set; }
        public long NumberOfSegments { get; set; }
        public long ShapeCount { get; set; }
        /// <summary>
        /// CreatePathFromPoints fills this with the whole converted path and leaves LeftCurves and
        /// RightCurves unset.
        /// </summary>
        public List<XYZPoint> CenterCurve { get; set; }
        public List<List<XYZPoint>> LeftCurves { get; set; }
        public List<List<XYZPoint>> RightCurves { get; set; }
        public string EicObjectType { get => "AB Curve"; }
    }
}
