/*
 * Ties a drain design, through its IDs, to ditch data, a ditch track data set and a ditch track.
 * It carries the design parameters and a 3D point path.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Windows;

namespace JdEicHelpers
{
    public class DrainDesign
    {
        public Guid ID { get; set; }
        public Guid DitchDataID { get; set; }
        public Guid DitchTrackDataSetID { get; set; }
        public Guid DitchTrackID { get; set; }
        public DrainDesignParams Params { get; set; }
        public List<XYZPoint> Path { get; set; }
    }
}
