/*
 * Holds a log for a client, farm and field. Its data pairs a metadata object with rows of string
 * cells.
 */
using System;
using System.Collections.Generic;

namespace JdEicHelpers
{
    public class Log : IEicObject
    {
        public string Client { get; set; }
        public string Farm { get; set; }
        public string Field { get; set; }
        public string Name { get; set; }
        public Tuple<LogMetadata, List<List<string>>> Data { get; set; }
        public string EicObjectType { get => "Log"; }
    }
}
