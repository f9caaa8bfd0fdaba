/*
 * Holds a drain with its ownership names and name, a 2D curve, separate lists of surface and
 * design elevations, and design parameters. It is tied through IDs to a ditch track and its data
 * set.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Windows;

namespace JdEicHelpers
{
    public class DrainWithProfile
    {
        public Guid DitchTrackDataSetID { get; set; }
        public Guid DitchTrackID { get; set; }
        public Guid ID { get; set; }
        public string Client { get; set; }
        public string Farm { get; set; }
        public string Field { get; set; }
        public string Name { get; set; }
        public List<Point> Curve { get; set; }
        public List<double> SurfaceElevation { get; set; }
        public List<double> DesignElevation { get; set; }
        public DrainDesignParams Params { get; set; }
    }
}
