/*
 * Disposable source of vector shapes, restartable with ResetShapes and read one shape at a time as
 * lists of coordinate arrays.
 */
using GeoImageLib.Vec2Image.CoordinateTransform;

using System;
using System.Collections.Generic;

namespace GeoImageLib.Vec2Image.DataSources
{
    public interface IDataSource : IDisposable
    {
        ICoordinateTransform CoordinateTransform { get; set; }
        Extent Extent { get; }
        ShapeType ShapeType { get; }
        void ResetShapes();
        List<double[]> GetNextShape(out ShapeType shapeType, ref SymbolInfo symbolInfo);
    }
}
