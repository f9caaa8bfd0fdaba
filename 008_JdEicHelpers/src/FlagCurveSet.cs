/*
 * Holds named flags for a client, farm and field, each flag pairing a string with a 2D point, and
 * reports a fixed type label.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace JdEicHelpers
{
    public class FlagCurveSet : IEicObject
    {
        public string Client { get; set; }
        public string Farm { get; set; }
        public string Field { get; set; }
        public string Name { get; set; }
        public DateTime LastModified { get; set; }
        public string EicObjectType { get => "Flag Curve"; }

        /// <summary>
        /// The list starts empty, so flags can be added right after construction.
        /// </summary>
        public List<(string, Point)> Flags { get; set; } = new List<(string, Point)>();

        /// <summary>
        /// LastModified is not set here, so it keeps the default DateTime value until assigned.
        /// </summary>
        public FlagCurveSet(string client, string farm, string field, string name)
        {
            Client = client;
            Farm = farm;
            Field = field;
            Name = name;
        }
    }
}
