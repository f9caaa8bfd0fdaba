/*
 * Groups several Tracks under one reference point with ownership names, geometry and signal
 * metadata. CreatePathFromPoints fills it with one Track per input path.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;

namespace JdEicHelpers
{
    public class SwmCurveSet : IGuidancePath, IEicObject
    {
        /// <summary>
        /// The empty default is always replaced, because the only constructor sets this value.
        /// </summary>
        public string EicObjectType { get; set; } = string.Empty;

        /// <summary>
        /// The type label is the Description() of the given curve type, so it varies by type. The
        /// other guidance classes here use a fixed label instead.
        /// </summary>
        public SwmCurveSet(CurveTypes pathType)
        {
            EicObjectType = pathType.Description();
        }
        public Guid ID { get; set; }
        public string Client { get; set; }
        public string Farm { get; set; }
        public string Field { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public string GeometryType { get; set; }
        public string SignalType { get; set; }
        public DateTime LastModified { get; set; }
        public XYZPoint RefPoint { get; set; }
        public long ShapeCount { get; set; }
        public List<IAbLine> Tracks { get; set; }
    }
}
