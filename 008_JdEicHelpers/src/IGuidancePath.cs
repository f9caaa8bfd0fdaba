/*
 * Adds settable geometry type, signal type and last-modified time to IEicObject.
 */
namespace JdEicHelpers
{
    using System;

    public interface IGuidancePath : IEicObject
    {
        string GeometryType { get; set; }

        string SignalType { get; set; }

        DateTime LastModified { get; set; }
    }
}
